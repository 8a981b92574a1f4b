/*
 * Builds the card view for one history entry. It is a rounded, bordered box with a header row
 * (state and time), followed by title, message and external-id lines. Each label binds to a
 * property name given as a string. The card therefore fills in from whatever object becomes its
 * binding context, and renaming those properties on the item type is not caught at compile time.
 */
namespace GetMeNotified.App;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public partial class MainPage : ContentPage
{
    // Item template of the history list that InitializeComponent builds in MainPage.Layout.cs.
    internal static object LoadHistoryItemTemplate()
    {
        var stateLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#374151") };
        // Column 0 is the star column, so the state text takes whatever width the time label
        // leaves.
        Grid.SetColumn(stateLabel, 0);
        stateLabel.SetBinding(Label.TextProperty, "StateText");

        var timeLabel = new Label { FontSize = 12, TextColor = Color.FromArgb("#6B7280") };
        // Column 1 is auto-sized, so the time stays at the right edge at its natural width.
        Grid.SetColumn(timeLabel, 1);
        timeLabel.SetBinding(Label.TextProperty, "TimeText");

        // Tail truncation cuts long titles with an ellipsis instead of letting them grow the card.
        var titleLabel = new Label { FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#111827"), LineBreakMode = LineBreakMode.TailTruncation };
        titleLabel.SetBinding(Label.TextProperty, "Title");

        var messageLabel = new Label { FontSize = 12, TextColor = Color.FromArgb("#4B5563"), LineBreakMode = LineBreakMode.TailTruncation };
        messageLabel.SetBinding(Label.TextProperty, "Message");

        var externalIdLabel = new Label { FontSize = 11, TextColor = Color.FromArgb("#6B7280"), LineBreakMode = LineBreakMode.TailTruncation };
        externalIdLabel.SetBinding(Label.TextProperty, "ExternalIdText");

        // The bottom margin of 8 separates consecutive cards in the list.
        return new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#E5E7EB")),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#F9FAFB"),
            Padding = 12,
            Margin = new Thickness(0, 0, 0, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Content =
                new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        new Grid
                        {
                            // For example, with a 300-wide row and a 60-wide time text, the state
                            // label gets 300 - 60 - 8 = 232.
                            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
                            ColumnSpacing = 8,
                            Children =
                            {
                                stateLabel,
                                timeLabel
                            }
                        },
                        titleLabel,
                        messageLabel,
                        externalIdLabel,
                    }
                }
        };
    }
}
