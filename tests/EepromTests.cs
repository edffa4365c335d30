using System;
using Xunit;
using com.ixleria.allerel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cvAgent.Tests
{
    // The stored EEPROM image table of plxSwitch.eeprom.
    public class EepromTests
    {
        [Fact]
        public void parsedImageRoundTrips()
        {
            ushort[] image = plxSwitch.eeprom.getEeprom(0xA09101, 2);
            Assert.Equal(image, new plxSwitch.eeprom(image).getData());
            // Port codes of every group: d*, pu0/d*, pu1, d*e*, pu1e*, pu0e*.
            ushort[] ports = { 0x5A, 36, 0x0041, 1, 0, 0x2041, 2, 0, 0x4041, 3, 0, 0x6041, 4, 0, 0x8041, 5, 0, 0xA041, 6, 0 };
            Assert.Equal(ports, new plxSwitch.eeprom(ports).getData());
        }

        [Fact]
        public void valuesAreReadAndSetByPortAndAddress()
        {
            plxSwitch.eeprom rom = new plxSwitch.eeprom(plxSwitch.eeprom.A07870_1);
            Assert.Equal(0x00A07870u, rom.getValue(0, 0x104));
            Assert.Equal(0xffffffffu, rom.getValue(1, 0x104));
            rom.setValue(0, 0x104, 0x00A07871);
            Assert.Equal(0x00A07871u, rom.getValue(0, 0x104));
            Assert.Equal(0x12, rom.getData()[1]);
            // A missing entry is appended and grows the byte count by 6.
            rom.setValue(4, 0x224, 1);
            Assert.Equal(1u, rom.getValue(4, 0x224));
            Assert.Equal(0x18, rom.getData()[1]);
        }

        [Fact]
        public void updatesAreListedByAdapterAndBoardRevision()
        {
            plxSwitch.eeprom rom = new plxSwitch.eeprom(new ushort[2]);
            // Packed images carry their revisions in word 4, plain ones in word 6.
            Assert.Equal(new byte[] { 1, 2 }, rom.getUpdates(0xA09101, 1));
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, rom.getUpdates(0xA07870, 2));
            Assert.Null(rom.getUpdates(0xA09101, 5));
            Assert.Null(rom.getUpdates(0xA00000, 1));
            Assert.Null(plxSwitch.eeprom.getEeprom(0xA07870, 9));
            Assert.Equal(plxSwitch.eeprom.A07880_A, plxSwitch.eeprom.getEeprom(0xA07880, 0xA));
        }

        [Fact]
        public void preserveKeepsBoardIdentityInBothFormats()
        {
            // Plain format: the low byte of the revision entry becomes the board revision.
            plxSwitch.eeprom plain = new plxSwitch.eeprom(plxSwitch.eeprom.getEeprom(0xA07870, 2));
            plain.preserve(7, 1234);
            Assert.Equal(0x207u, plain.getValue(0, 0x108));
            // Packed format: board revision - 1 in bits 20-23, the revision entry is the serial.
            ushort[] packed = { 0x5A, 12, 0x41, 0x9180, 0x1000, 0x42, 0, 0 };
            plxSwitch.eeprom rom = new plxSwitch.eeprom(packed);
            rom.preserve(4, 0xCAFE);
            Assert.Equal(0x10309180u, rom.getValue(0, 0x104));
            Assert.Equal(0xCAFEu, rom.getValue(0, 0x108));
        }
    }
}
