/*
 * Drives ParamsForm through its grid and buttons, then reads the registry with a new
 * TaxCenterParams: Save with Port 70000 stores 65535, and Cancel with 1234 leaves it 65535.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace com.bratanix.Tests
{
    public class ParamsFormTests
    {
        static int Edit(int port, string button)
        {
            using (ParamsForm form = new ParamsForm())
            {
                form.Show();
                PropertyGrid grid = (PropertyGrid)form.Controls.Find("grid", true)[0];
                // Sets the value through TypeDescriptor, the same path the PropertyGrid uses.
                TypeDescriptor.GetProperties(grid.SelectedObject)["Port"].SetValue(grid.SelectedObject, port);
                ((Button)form.Controls.Find(button, true)[0]).PerformClick();
                // Both buttons must close the form.
                Assert.False(form.Visible);
            }
            TaxCenterParams stored = new TaxCenterParams(true, "TaxCenter");
            stored.Load();
            return stored.Port;
        }

        [Fact]
        public void SaveStoresTheGridsValueAndCancelLeavesTheRegistry()
        {
            // The key is cleared first, so 65535 can only come from this Save.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\TaxCenter", false);

            Assert.Equal(65535, Edit(70000, "btnSave"));
            Assert.Equal(65535, Edit(1234, "btnCancel"));
        }
    }
}
