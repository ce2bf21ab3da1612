/*
 * Code-behind for a user control that exposes a SimpleLed through a dependency property for
 * binding. The constructor gives each instance its own SimpleLed set to yellow before loading its
 * XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellenex.Wpf
{
    /// <summary>
    /// SimpleLedControl
    /// </summary>
    public partial class SimpleLedControl : UserControl
    {
        public static readonly DependencyProperty SimpleLedProperty = DependencyProperty.Register("SimpleLed", typeof(SimpleLed), typeof(SimpleLedControl), new PropertyMetadata());

        public SimpleLed SimpleLed
        {
            get { return (SimpleLed)GetValue(SimpleLedProperty); }
            set { SetValue(SimpleLedProperty, value); }
        }

        public SimpleLedControl()
        {
            SimpleLed = new SimpleLed();
            SimpleLed.SetState(SimpleLedState.YELLOW);
            InitializeComponent();
        }
    }
}
