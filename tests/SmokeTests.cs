using WinampEverything;

public class SmokeTests
{
    [Fact]
    public void DetectsTheDeckOfAFile()
    {
        Assert.Equal(DeckCategory.Image, MainForm.DetectCategory("photo.png"));
    }
}
