using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalvaNo.App.ViewModels;

namespace RalvaNo.App.Views;

/// <summary>Clip time display: clicking the digits toggles countdown/count-up; the gear menu chooses
/// whose time is shown, the direction, and also lets you hide it.</summary>
public partial class ClipTimeView : UserControl
{
    public ClipTimeView() => InitializeComponent();

    /// <summary>With "Clock &amp; timer beside the tabs" on, the box takes the panel width instead of stretching
    /// under playlist+stage; off, it returns to the natural width beneath the tabs.</summary>
    public void PlaceBeside(bool besideTabs) => Width = besideTabs ? 300 : double.NaN;

    /// <summary>
    /// Clicking the digits flips between countdown and count-up. This only happens when the
    /// DataContext is a ClipTimeViewModel; any other context ignores the click.
    /// </summary>
    private void OnClockClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ClipTimeViewModel vm) vm.ToggleCountUpCommand.Execute(null);
        // Marks the click handled so the mouse-up does not bubble on to parent elements.
        e.Handled = true;
    }

    private void OnGear(object sender, RoutedEventArgs e)
    {
        // Without a ClipTimeViewModel the gear opens no menu.
        if (DataContext is not ClipTimeViewModel vm) return;
        // The menu is rebuilt on each click, so its checkmarks reflect the view model's state at
        // the moment it opens.
        var menu = new ContextMenu { PlacementTarget = GearButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Disabled header item: it only labels the source choices below it and cannot be clicked.
        menu.Items.Add(new MenuItem { Header = "Mostrar o tempo de", IsEnabled = false });
        foreach (var choice in vm.SourceChoices)
        {
            // Checks against EffectiveSource rather than Source, so the mark shows the source
            // actually in use.
            var item = new MenuItem { Header = vm.LabelOf(choice), IsCheckable = true, IsChecked = vm.EffectiveSource == choice };
            item.Click += (_, _) => vm.Source = choice;
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var countdown = new MenuItem { Header = "Regressivo (tempo que falta)", IsCheckable = true, IsChecked = !vm.CountUp };
        countdown.Click += (_, _) => vm.CountUp = false;
        var countup = new MenuItem { Header = "Progressivo (tempo decorrido)", IsCheckable = true, IsChecked = vm.CountUp };
        countup.Click += (_, _) => vm.CountUp = true;
        menu.Items.Add(countdown); menu.Items.Add(countup);
        menu.Items.Add(new Separator());
        var hide = new MenuItem { Header = ClipTimeViewModel.HideText };
        hide.Click += (_, _) => vm.IsVisible = false;
        menu.Items.Add(hide);
        // Opening it in code below GearButton, because the menu is not attached as the button's
        // ContextMenu.
        menu.IsOpen = true;
    }
}
