using Xunit;

namespace TrueDiffing.Tests;

public class SettingsTests
{
    // TestFiles writes settings.json with font size 14 before anything reads the settings.
    [Fact]
    public void SavedSettingsAreReadOnFirstUse() => Assert.Equal(14, GlobalSettings.Instance.FontSize);
}
