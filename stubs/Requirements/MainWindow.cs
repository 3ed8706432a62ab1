// Stand-in for Alnotor.Requirements.GUI.MainWindow, the product's system requirements checker (another tool,
// not in this repository): a plain window that says so.
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.Requirements.GUI
{
    public class MainWindow : Window
    {
        public MainWindow()
        {
            Title = "Проверка требований";
            Width = 400;
            Height = 150;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = new TextBlock
            {
                Text = "Проверка системных требований выполняется отдельной программой.",
                Margin = new Thickness(16),
                TextWrapping = TextWrapping.Wrap,
            };
        }
    }
}
