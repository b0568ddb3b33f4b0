using System.Windows;

namespace LorbeMex {
    public partial class App : Application {
    }
}
