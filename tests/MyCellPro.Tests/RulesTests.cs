/*
 * Plain unit checks of three pieces with no I/O. They cover MessagePacket's base64 bitmap
 * conversion, SlotDetector's assignment of screen positions to at most three slots, and
 * PVZInformation's reading of a server JSON object.
 */
using System.Drawing;
using Ixnetix;
using Ixnetix.Tools;
using Newtonsoft.Json.Linq;
using ServerPrintTools;
using Xunit;

namespace MyCellPro.Tests
{
    /// <summary>
    /// The rules the print and recognition jobs rest on.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void PacketImageSurvivesBase64RoundTrip()
        {
            // Only one pixel is painted; the rest stay fully transparent. The round trip must
            // therefore keep size, colour and alpha.
            using (var bitmap = new Bitmap(3, 2))
            {
                bitmap.SetPixel(2, 1, Color.Black);
                using (var back = MessagePacket.Base64ToBitmap(MessagePacket.BitmapToBase64(bitmap)))
                {
                    Assert.Equal(new Size(3, 2), back.Size);
                    Assert.Equal(Color.Black.ToArgb(), back.GetPixel(2, 1).ToArgb());
                    Assert.Equal(0, back.GetPixel(0, 0).A);
                }
            }
        }

        [Fact]
        public void SlotDetectorPlacesCellsIntoAtMostThreeSlotsLeftToRight()
        {
            var detector = new SlotDetector();
            // Slot numbers are ordered left to right and shift as slots appear. The first cell at
            // 500 gets 0. A cell at 100 then becomes the new 0, and the slot near 500 becomes 1.
            Assert.Equal(0, detector.GetSlot(500, 100));
            Assert.Equal(0, detector.GetSlot(100, 100));   // a new leftmost slot
            Assert.Equal(1, detector.GetSlot(520, 100));   // near the first one
            Assert.Equal(2, detector.GetSlot(900, 100));
            Assert.Equal(-1, detector.GetSlot(1300, 100)); // no fourth slot
            Assert.Equal(-1, detector.GetSlot(-30, 100));  // left of the screen margin
            Assert.Equal(3, detector.SlotCount);
            // The centres are x + width/2: 100 + 50 = 150 and 900 + 50 = 950. Slot 1 got hits at
            // 550 and 570, and its centre of 560 is their midpoint.
            Assert.Equal("[0]=150, [1]=560, [2]=950", detector.GetCentersString());
        }

        [Fact]
        public void PvzInformationReadsServerReply()
        {
            // A present label_inscription turns on HasUnlockFirmwareCaption, and enable_counter
            // maps to HasViewLabelCounter.
            var withCaption = new PVZInformation(JObject.Parse(
                "{\"pvz_id\":\"7\",\"name\":\"Point\",\"available_label\":\"120\",\"label_inscription\":\"Shop\",\"enable_counter\":true}"));
            Assert.Equal("7", withCaption.Id);
            Assert.Equal("120", withCaption.AvailableLabel);
            Assert.True(withCaption.HasUnlockFirmwareCaption);
            Assert.Equal("Shop", withCaption.Label_inscription);
            Assert.True(withCaption.HasViewLabelCounter);

            // Missing keys give null or false instead of throwing.
            var plain = new PVZInformation(JObject.Parse("{\"pvz_id\":\"8\",\"enable_counter\":false}"));
            Assert.False(plain.HasUnlockFirmwareCaption);
            Assert.Null(plain.Label_inscription);
            Assert.False(plain.HasViewLabelCounter);
        }
    }
}
