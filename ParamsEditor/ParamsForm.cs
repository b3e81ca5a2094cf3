/*
 * Edits the service's registry settings in a PropertyGrid. The constructor loads one
 * TaxCenterParams from the HKLM key TaxCenter, and the grid edits that object in place. Save
 * writes it back and closes the form, while Cancel closes it without writing. Main runs the form
 * as a program of its own.
 */
namespace com.bratanix
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The settings editor: a PropertyGrid over the settings that the service reads.
    /// </summary>
    public class ParamsForm : Form
    {
        /// <summary>
        /// This is the same hive and key that the tests write before they start MainLogic, so what
        /// Save stores here is what a new TaxCenterParams(true, "TaxCenter") loads.
        /// </summary>
        private readonly TaxCenterParams tcprm = new TaxCenterParams(true, "TaxCenter");

        public ParamsForm()
        {
            // Load runs before the grid is bound, so the grid shows the stored values rather than
            // the constructor's defaults.
            this.tcprm.Load();

            PropertyGrid grid = new PropertyGrid();
            grid.Name = "grid";
            grid.Dock = DockStyle.Fill;
            // The grid changes tcprm directly, so no copying back is needed before Save.
            grid.SelectedObject = this.tcprm;

            Button btnSave = new Button();
            btnSave.Name = "btnSave";
            btnSave.Text = "Αποθήκευση";
            btnSave.Dock = DockStyle.Right;
            btnSave.Width = 120;
            btnSave.Click += new EventHandler(btnSave_Click);

            Button btnCancel = new Button();
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Άκυρο";
            btnCancel.Dock = DockStyle.Right;
            btnCancel.Width = 120;
            btnCancel.Click += new EventHandler(btnCancel_Click);

            Panel buttons = new Panel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 32;
            buttons.Controls.Add(btnSave);
            buttons.Controls.Add(btnCancel);

            this.Text = "Παράμετροι TaxCenter";
            this.Width = 640;
            this.Height = 600;
            this.Controls.Add(grid);
            this.Controls.Add(buttons);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Save writes every value held in tcprm. In the tests, a Port of 70000 set through the
            // grid reads back as 65535.
            this.tcprm.Save();
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Nothing is written here: the grid's edits live only in tcprm, which goes away with
            // the form.
            this.Close();
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for its COM-based parts, such as the
        /// clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ParamsForm());
        }
    }
}
