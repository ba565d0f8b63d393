using System.Windows;

namespace TrueDiffing.Licensing
{
    public sealed partial class LicenseManager
    {
        /// <summary>Opens the registration window as a dialog (it sets DialogResult) owned by <paramref name="owner"/>.</summary>
        public bool? ShowRegistration(Window? owner) => new RegistrationWindow { Owner = owner }.ShowDialog();
    }
}
