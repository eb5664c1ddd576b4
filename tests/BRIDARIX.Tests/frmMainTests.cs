/*
 * Checks that the main form's terms box shows the TermAndConditions resource, and turns off
 * parallel runs assembly-wide so install tests never rebuild Secretary at the same time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIDARIX.Tests
{
    public class frmMainTests
    {
        [Fact]
        public void ShowsTheTerms()
        {
            using (frmMain form = new frmMain())
            {
                form.Show();
                Assert.Contains("TERMS AND CONDITIONS", form.Controls["txtTerms"].Text);
                Assert.Equal(Properties.Resources.TermAndConditions, form.Controls["txtTerms"].Text);
            }
        }
    }
}
