/*
 * User control holding a bindable Message string in a dependency property.
 */
using System.Windows;
using System.Windows.Controls;

namespace CymeLio.Wpf.Views
{
    public partial class LoadingIndicator : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so Message can be bound or styled; when unset, reads
        /// return the default string given in the metadata.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(LoadingIndicator),
                new PropertyMetadata("Đang tải dữ liệu"));

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public LoadingIndicator()
        {
            InitializeComponent();
        }
    }
}
