/*
 * Starts the settings program: it sets MyCommon's static paths to Config.ini in the program
 * folder, calls InitSystem, then shows SetForm.
 */
using System;
using System.Windows.Forms;

namespace HXServerSet
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            MyCommon.AppPath = Application.StartupPath;
            MyCommon.IniPath = MyCommon.AppPath + "\\Config.ini";
            MyCommon common = new MyCommon();
            common.InitSystem();
            Application.Run(new SetForm(common));
        }
    }
}
