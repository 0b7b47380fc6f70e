// The launch word and the Wine overrides the game is started with.
using System;
using A3Update;
using Xunit;

namespace A3Tests
{
    public class GameStartTests
    {
        [Fact]
        public void DecodeUndoesWordForEveryRegionAndVersion()
        {
            // Word(1, 5) decodes to 1 << 13 | 5 = 8192 + 5 = 8197, so the region sits above bit 13
            // and the version takes the low 13 bits.
            Assert.Equal(8197, GameStart.Decode(GameStart.Word(1, 5)));
            // Region runs 0 to 7 and version 0 to 562, and Decode still finds the word when flags
            // such as " -window" follow it.
            for (int r = 0; r <= 7; r++)
                for (int v = 0; v <= 562; v++)
                    Assert.Equal(r << 13 | v, GameStart.Decode(GameStart.Word(r, v) + " -window"));
        }

        [Fact]
        public void WordsWithoutTheMarkerAndOutOfRangeValues()
        {
            // 0xFFFF is what Decode gives when it finds no launch word: for empty, null, a bare
            // number or a lone flag.
            Assert.Equal(0xFFFF, GameStart.Decode(""));
            Assert.Equal(0xFFFF, GameStart.Decode(null));
            Assert.Equal(0xFFFF, GameStart.Decode("12345"));
            Assert.Equal(0xFFFF, GameStart.Decode("-window"));
            Assert.NotEqual(0xFFFF, GameStart.Decode(GameStart.LaunchWord));
            // Word refuses any region outside 0 to 7 and any version outside 0 to 562 by throwing.
            Assert.Throws<ArgumentOutOfRangeException>(() => GameStart.Word(8, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => GameStart.Word(-1, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => GameStart.Word(0, 563));
            Assert.Throws<ArgumentOutOfRangeException>(() => GameStart.Word(0, -1));
        }

        [Fact]
        public void WineOverridesDropOursAndAddThem()
        {
            // Entries for d3d8 are dropped even inside a grouped "d3d8,dinput8=n", whose other
            // name keeps its value; the two fixed entries always go last.
            Assert.Equal("dinput8=n;winemenubuilder=;d3d8=n,b;dxvk_d3d8=",
                GameStart.WineOverridesForPureLayout("d3d8,dinput8=n;winemenubuilder="));
            Assert.Equal("d3d8=n,b;dxvk_d3d8=", GameStart.WineOverridesForPureLayout(""));
            Assert.Equal("d3d8=n,b;dxvk_d3d8=", GameStart.WineOverridesForPureLayout(null));
            // Name matching ignores case and a ".dll" ending, and empty entries between semicolons
            // are dropped.
            Assert.Equal("x=b;d3d8=n,b;dxvk_d3d8=", GameStart.WineOverridesForPureLayout("D3D8.dll=n;dxvk_d3d8.DLL,x=b;;"));
        }
    }
}
