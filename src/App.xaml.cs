using System.Windows;

namespace TalkMail
{
    public partial class App : Application
    {
    }
}
