using System.Reflection;
using System.Windows.Forms;
using JalleLix;
using Xunit;

namespace Tests {
    public class SetupTests {
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void WizardWalksTheThreeStepsAndTheAcceptBoxGatesNext() {
            using (var form = new SetupForm()) {
                form.Show();
                var next = Field<Button>(form, "btnNext");
                var back = Field<Button>(form, "btnBack");
                var accept = Field<CheckBox>(form, "chkAcceptDpdp");
                Assert.False(back.Visible);
                next.PerformClick();
                // Unticked on step 2, the box leaves Next alone there and disables it back on step 1.
                accept.Checked = false;
                Assert.True(next.Enabled);
                next.PerformClick();
                Assert.Equal(3, Field<int>(form, "currentStep"));
                Assert.Equal("Install & Launch BrimeRix", next.Text);
                back.PerformClick();
                back.PerformClick();
                Assert.Equal(1, Field<int>(form, "currentStep"));
                Assert.False(next.Enabled);
                next.PerformClick();
                Assert.Equal(1, Field<int>(form, "currentStep"));
                accept.Checked = true;
                Assert.True(next.Enabled);
            }
        }
    }
}
