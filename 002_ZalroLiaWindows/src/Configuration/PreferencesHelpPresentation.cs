/*
 * Sets tooltip timing on an element and, by recursion, on all its logical descendants. Tooltips
 * wait 200 ms, show at once when moving between tips, appear on disabled controls and last 20 s.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalroLia.Windows.Configuration;

internal static class PreferencesHelpPresentation
{
    internal const int InitialDelayMilliseconds = 200;

    internal static void Apply(DependencyObject element)
    {
        ToolTipService.SetInitialShowDelay(element, InitialDelayMilliseconds);
        ToolTipService.SetBetweenShowDelay(element, 0);
        ToolTipService.SetShowOnDisabled(element, true);
        ToolTipService.SetShowDuration(element, 20_000);

        // Logical children can include plain content such as strings, so only DependencyObject
        // children are visited.
        foreach (var child in LogicalTreeHelper.GetChildren(element))
        {
            if (child is DependencyObject dependency)
                Apply(dependency);
        }
    }
}
