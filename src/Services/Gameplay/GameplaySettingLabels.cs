/*
 * Maps known recipe setting keys to readable labels for change descriptions. Any key not listed is
 * returned unchanged as its own label.
 */
namespace FCModHub.Services.Gameplay;

public static class GameplaySettingLabels
{
    public static string ForKey(string key)
    {
        // Matching is exact and case-sensitive, so "Gameplay.Mode" falls through to the default
        // arm and appears as typed. A new setting therefore still shows up, under its raw key,
        // until an arm is added for it.
        return key switch
        {
            "gameplay.mode" => "Gameplay mode",
            "gameplay.authenticity_features" =>
                "Authenticity features",
            "gameplay.attributes" => "Attributes",
            "gameplay.competitor_mode" => "Competitor mode",
            "sliders.regular_default" => "Regular sliders",
            "cpu.mode" => "CPU mode",
            "cpu.build_up" => "CPU build-up",
            "cpu.shooting_frequency" =>
                "CPU shooting frequency",
            "cpu.other_sliders" => "Other CPU sliders",
            "sliders.line_length" => "Line length",
            "cpu.crossing_frequency" =>
                "CPU crossing frequency",
            "cpu.dribble_frequency" =>
                "CPU dribble frequency",
            "cpu.first_touch_pass_frequency" =>
                "CPU first-touch pass frequency",
            "cpu.skill_moves" => "CPU skill moves",
            "cpu.tackle_aggression" =>
                "CPU tackle aggression",
            "match.difficulty" => "Difficulty",
            "match.half_length_minutes" =>
                "Half length (minutes)",
            _ => key
        };
    }
}
