/*
 * User control whose constructor only loads its XAML layout, with no behavior added in code.
 */
namespace ConnectivitySender
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// WaitingSpinner.xaml の相互作用ロジック
    /// </summary>
    public partial class WaitingSpinner : UserControl
    {
        public WaitingSpinner()
        {
            this.InitializeComponent();
        }
    }
}
