/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalrarix.Views.Patients.Sections {
    public partial class PatientCustomFieldsSection : UserControl {
        public PatientCustomFieldsSection() {
            InitializeComponent();
        }
    }
}
