/*
 * The constructor does nothing but load the component's XAML layout.
 */
namespace quadeZa.Windows
{
    public partial class BallonNotification
    {
        public BallonNotification()
        {
            InitializeComponent();
        }
    }
}
