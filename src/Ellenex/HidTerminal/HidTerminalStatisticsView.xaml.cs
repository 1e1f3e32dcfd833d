/*
 * Wraps a HidTerminalStatistic in a WPF user control through a dependency property, so a parent
 * can bind a statistics object to it; the counters' own PropertyChanged notifications keep the
 * shown values current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

using Ellenex.HidTerminal;
using System.Runtime.CompilerServices;

namespace Ellenex.HidTerminal
{
    /// <summary>
    /// Class for the display of the staticstics of a HidTerminal object.
    /// </summary>
    public partial class HidTerminalStatisticsView : UserControl
    {
        /// <summary>
        /// Statistics
        /// </summary>
        public static readonly DependencyProperty StatisticsProperty = 
            DependencyProperty.Register("Statistics", typeof(HidTerminalStatistic), typeof(HidTerminalStatisticsView), new PropertyMetadata(null));

        /// <summary>
        /// Statistics
        /// </summary>
        public HidTerminalStatistic Statistics
        {
            get
            {
                return (HidTerminalStatistic)GetValue(StatisticsProperty);
            }

            set
            {
                SetValue(StatisticsProperty, value);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HidTerminalStatisticsView()
        {
            this.InitializeComponent();
            // LayoutRoot exists only after InitializeComponent; pointing its DataContext at this
            // control lets inner bindings reach Statistics, while the control's own DataContext
            // stays inherited from its parent.
            LayoutRoot.DataContext = this;
        }


    }
}
