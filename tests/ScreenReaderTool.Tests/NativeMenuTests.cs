using ScreenReaderTool;
using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class NativeMenuTests
{
    [Theory]
    [InlineData(0x80000000u, true)]  // WS_POPUP
    [InlineData(0x80800000u, true)]  // WS_POPUP | WS_BORDER: a drop-down list
    [InlineData(0x80400000u, true)]  // WS_POPUP | WS_DLGFRAME
    [InlineData(0x80C00000u, false)] // WS_POPUP | WS_CAPTION
    [InlineData(0x00800000u, false)] // WS_BORDER, no popup
    public void APopupIsOneWithoutBothCaptionBits(uint style, bool popup) =>
        Assert.Equal(popup, NativeMenuReader.IsPopupStyle(style));
}
