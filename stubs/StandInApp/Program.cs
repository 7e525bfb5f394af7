// Stand-in for the outside programs that rensaRen embeds under their names (the user account app and the
// Renga connector): it only tells that it is a stand-in and exits.
namespace StandInApp
{
    using System.Windows.Forms;

    /// <summary>
    /// Заменитель внешней программы: сообщает, что он заменитель, и завершается
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            MessageBox.Show("This program is a stand-in for an outside program that is not part of this build.", "Stand-in");
        }
    }
}
