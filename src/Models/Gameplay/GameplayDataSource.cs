namespace FCModHub.Models.Gameplay;

public enum GameplayDataSource
{
    Online,
    Cache
}
