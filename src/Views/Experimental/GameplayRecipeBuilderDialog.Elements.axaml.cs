/*
 * Static helpers that build the dialog's Avalonia controls in code, binding each one to a property
 * path on the current DataContext instead of fixed values. The text and row helpers bind TextBlock
 * content and add style classes. The meter helper switches a style class on a segment from a bound
 * value. The panel helpers return UniformGrids fixed to one row or two columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;

namespace FCModHub.Views.Experimental;

public partial class GameplayRecipeBuilderDialog : ReactiveWindow<GameplayRecipeBuilderViewModel>
{
	private static TextBlock BuildTrimmedTextWithTip(string path)
	{
		TextBlock textBlock = new TextBlock();
		textBlock.Bind(TextBlock.TextProperty, new Binding(path));
		textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
		// The tooltip binds to the same path, so the full text can still be read when trimming
		// cuts it short.
		textBlock.Bind(ToolTip.TipProperty, new Binding(path));
		return textBlock;
	}

	private static UniformGrid BuildSingleRowPanel()
	{
		return new UniformGrid { Rows = 1 };
	}

	private static Border BuildMeterSegment(string filledPath)
	{
		Border segment = new Border();
		segment.Classes.Add("experimental-meter-segment");
		// BindClass adds "experimental-meter-filled" while the bound value is true and removes it
		// otherwise.
		segment.BindClass("experimental-meter-filled", new Binding(filledPath), null);
		return segment;
	}

	private static Grid BuildBulletLine()
	{
		Grid grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(14.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
			},
			Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
		};

		TextBlock bullet = new TextBlock();
		grid.Children.Add(bullet);
		Grid.SetColumn(bullet, 0);
		bullet.Text = "·";
		bullet.Classes.Add("experimental-note");
		bullet.VerticalAlignment = VerticalAlignment.Top;

		TextBlock body = new TextBlock();
		grid.Children.Add(body);
		Grid.SetColumn(body, 1);
		// A Binding with no path binds to the DataContext itself, so the bound item is shown as
		// the body text.
		body.Bind(TextBlock.TextProperty, new Binding());
		body.Classes.Add("experimental-body");

		return grid;
	}

	private static UniformGrid BuildTwoColumnPanel()
	{
		return new UniformGrid { Columns = 2 };
	}

	private static Grid BuildLabelValueRow(string labelPath, string valuePath)
	{
		Grid grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
				new ColumnDefinition(GridLength.Auto)
			},
			Margin = new Thickness(0.0, 0.0, 20.0, 7.0)
		};

		TextBlock label = new TextBlock();
		grid.Children.Add(label);
		Grid.SetColumn(label, 0);
		label.Bind(TextBlock.TextProperty, new Binding(labelPath));
		label.Classes.Add("experimental-note");

		TextBlock value = new TextBlock();
		grid.Children.Add(value);
		Grid.SetColumn(value, 1);
		value.Bind(TextBlock.TextProperty, new Binding(valuePath));
		value.Classes.Add("experimental-mono-value");
		// The left margin keeps at least 10 pixels between a long label and its value.
		value.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);

		return grid;
	}
}
