using System.Windows;

namespace IxbeNia
{
    /// <summary>
    /// Asks for the identity of a plain .hex image; Cancel closes with DialogResult false.
    /// </summary>
    public partial class ParametersWindow : Window
    {
        public ParametersWindow()
        {
            InitializeComponent();
        }

        public string ProductID
        {
            get => productID_TextBox.Text;
        }

        public string HwVersionID
        {
            get => hwVersionID_TextBox.Text;
        }

        public string VariantID
        {
            get => variantID_TextBox.Text;
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
