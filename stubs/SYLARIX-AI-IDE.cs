/*
 * Stand-in for the installed SYLARIX AI IDE, which is outside this product. It only shows that it
 * ran: it writes launched.txt (its process id) into its working directory and opens a small window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class IdeStandIn
{
    static void Main()
    {
        File.WriteAllText("launched.txt", Process.GetCurrentProcess().Id.ToString());
        Application.Run(new Form() { Text = "SYLARIX AI IDE (stand-in)", Width = 320, Height = 120 });
    }
}
