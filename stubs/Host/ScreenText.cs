// Part of the phone stand-in: draws the visible page as text.
using System.Text;

namespace GetMeNotified.Host;

public static class ScreenText
{
    public static IEnumerable<Element> VisibleElements(Element element)
    {
        if (element is VisualElement { IsVisible: false })
        {
            yield break;
        }

        yield return element;

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        {
            foreach (var visible in VisibleElements(child))
            {
                yield return visible;
            }
        }
    }

    /// <summary>
    /// Labels, entries (a password as dots), buttons, the picker, editors and the list items drawn
    /// through the list's own item template; the last line shows what the clipboard holds.
    /// </summary>
    public static string Render(Page page, string? clipboardText)
    {
        var screen = new StringBuilder();
        Append(screen, page);

        if (!string.IsNullOrEmpty(clipboardText))
        {
            screen.AppendLine("Zwischenablage: " + clipboardText);
        }

        return screen.ToString();
    }

    private static void Append(StringBuilder screen, Element root)
    {
        foreach (var element in VisibleElements(root))
        {
            switch (element)
            {
                case Label { Text.Length: > 0 } label:
                    screen.AppendLine(label.Text);
                    break;
                case Entry entry:
                    var value = entry.IsPassword ? new string('•', entry.Text?.Length ?? 0) : entry.Text;
                    screen.AppendLine($"[{entry.Placeholder}] {value}");
                    break;
                case Button button:
                    screen.AppendLine($"< {button.Text} >");
                    break;
                case Picker picker:
                    screen.AppendLine(picker.Title + ": " + string.Join("  ", picker.Items.Select((item, index) =>
                        (index == picker.SelectedIndex ? "(x) " : "( ) ") + index + " " + item)));
                    break;
                case Editor editor:
                    foreach (var line in (editor.Text ?? "").TrimEnd().Split('\n'))
                    {
                        screen.AppendLine("  | " + line.TrimEnd('\r'));
                    }
                    break;
                case CollectionView list:
                    AppendItems(screen, list);
                    break;
            }
        }
    }

    private static void AppendItems(StringBuilder screen, CollectionView list)
    {
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];

        if (items.Count == 0 && list.EmptyView is View emptyView)
        {
            Append(screen, emptyView);
            return;
        }

        for (var i = 0; i < items.Count; i++)
        {
            var view = (View)list.ItemTemplate.CreateContent();
            view.BindingContext = items[i];
            var itemScreen = new StringBuilder();
            Append(itemScreen, view);
            var lines = itemScreen.ToString().TrimEnd().Split(Environment.NewLine);
            var marker = items[i] == list.SelectedItem ? ">" : " ";
            screen.AppendLine($"{marker} {i + 1}. {string.Join(Environment.NewLine + "     ", lines)}");
        }
    }
}
