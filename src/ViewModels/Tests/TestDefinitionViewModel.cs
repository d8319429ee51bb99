/*
 * Describes one test offered in the application through observable properties for its code, name,
 * description, enabled flag and disabled message. All values come from the constructor, where the
 * message defaults to empty, and can change later through the generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour les tests disponibles dans l'application
/// </summary>
public partial class TestDefinitionViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _testCode;
    
    [ObservableProperty]
    private string _testName;
    
    [ObservableProperty]
    private string _description;
    
    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string _disabledMessage;

    public TestDefinitionViewModel(string testCode, string testName, string description, bool isEnabled, string disabledMessage = "")
    {
        _testCode = testCode;
        _testName = testName;
        _description = description;
        _isEnabled = isEnabled;
        _disabledMessage = disabledMessage;
    }
}
