/*
 * Builds a settings window from one list of names. Each name gets a label and a text box in a row
 * 28 pixels below the last, with a Save button under them. Label and button texts come from
 * getText, in the section named by the Language key, and fall back to the name itself. The boxes
 * are filled from MyCommon's public static field of the same name, read by reflection. Save writes
 * every box to the Config section, runs InitSystem again and refills the boxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HXServerSet
{
    /// <summary>
    /// The settings window: a label and a text box for each setting that InitSystem loads;
    /// Save writes each through SetConfig and loads them again.
    /// </summary>
    public class SetForm : Form
    {
        /// <summary>
        /// Each name must be a public static field of MyCommon, since GetField gives null for any
        /// other and ShowValues would then fail; it is also the key written under Config and the
        /// text key for its label.
        /// </summary>
        private static readonly string[] Names = { "BackgroundThread", "KeepFileTime", "KeepDataTime", "CallBackURL", "StamperString", "StamperTypeFace", "StamperFontSize", "Key", "ConnStr", "TaskTableName" };

        private MyCommon Common;
        private TextBox[] Boxes = new TextBox[Names.Length];

        public SetForm(MyCommon common)
        {
            this.Common = common;
            string language = common.getText("Language", "Language", "");
            for (int i = 0; i < Names.Length; i++)
            {
                // The label sits 3 pixels lower than its box, so its text lines up with the box's
                // text.
                this.Controls.Add(new Label { Text = common.getText(language, Names[i], Names[i]), Location = new Point(8, 11 + i * 28), Width = 130 });
                this.Boxes[i] = new TextBox { Name = Names[i], Location = new Point(140, 8 + i * 28), Width = 400 };
                this.Controls.Add(this.Boxes[i]);
            }
            Button save = new Button { Text = common.getText(language, "Save", "Save"), Location = new Point(140, 8 + Names.Length * 28) };
            save.Click += new EventHandler(this.Save_Click);
            this.Controls.Add(save);
            this.ClientSize = new Size(550, 40 + Names.Length * 28);
            this.Text = "HXServerSet";
            this.ShowValues();
        }

        private void ShowValues()
        {
            for (int i = 0; i < Names.Length; i++)
            {
                // Convert.ToString shows a null field as an empty box.
                this.Boxes[i].Text = Convert.ToString(typeof(MyCommon).GetField(Names[i]).GetValue(null));
            }
        }

        private void Save_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                this.Common.SetConfig("Config", Names[i], this.Boxes[i].Text);
            }
            // Reloading first means the boxes show what the fields hold after InitSystem, not just
            // what was typed.
            this.Common.InitSystem();
            this.ShowValues();
        }
    }
}
