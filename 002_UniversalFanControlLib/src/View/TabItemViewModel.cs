/*
 * Pairs a tab's display name with its content object, both read-only.
 */
namespace UniversalFanControl.Lib.View;

public class TabItemViewModel(string name, object content)
{
    public string Name { get; } = name;
    public object Content { get; } = content;
}
