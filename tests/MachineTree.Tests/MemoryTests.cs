/*
 * These tests cover MemManager against a byte image: parsing address strings into MemoryAddress,
 * reading and writing values, detecting changes, scaling an axis range and decoding a PLC_R
 * position entry. Each test builds its manager with Memory and its addresses with Cleared. Later
 * steps overwrite ReadMemory in place to stand for new controller data.
 */
using XSimMem;
using Xunit;

public class MemoryTests
{
    /// <summary>
    /// The caller's array becomes the manager's ReadMemory, so a test can change a byte in that
    /// array and the next GetValue reads the new byte.
    /// </summary>
    static MemManager Memory(params byte[] image)
    {
        var mm = new MemManager();
        mm.ReadMemory = image;
        return mm;
    }

    static MemoryAddress Cleared()
    {
        var a = new MemoryAddress();
        a.Clear();
        return a;
    }

    [Fact]
    public void PLC_SX_takes_an_address_with_its_divider_or_a_plain_number()
    {
        var mm = Memory(new byte[8]);
        var a = Cleared();
        // W is a word at byte 2, two bytes wide, and the number after the slash becomes Kdiv.
        string s = "W2/100";
        Assert.True(mm.GetAddressAndTypeAndDivider(ref s, ref a));
        Assert.Equal(2, a.Address);
        Assert.Equal(2, a.Size);
        Assert.Equal(100, a.Kdiv);

        // A bare number is not an address. The call returns false, leaves the address disabled and
        // leaves the string as a literal.
        s = "20";
        Assert.False(mm.GetAddressAndTypeAndDivider(ref s, ref a));
        Assert.False(a.Enabled);
        Assert.Equal("20", s);

        // Under this memory model the address digits 1A give 26, read as hexadecimal. With no
        // slash, Kdiv stays at 1.
        mm.SetMemoryModel(0, true);
        a = Cleared();
        s = "D1A";
        Assert.True(mm.GetAddressAndTypeAndDivider(ref s, ref a));
        Assert.Equal(26, a.Address);
        Assert.Equal(1, a.Kdiv);
    }

    [Fact]
    public void The_minus_prefix_marks_the_far_side_and_is_removed_from_a_literal()
    {
        var mm = Memory(new byte[8]);
        var a = Cleared();
        string s = "-%B3";
        Assert.True(mm.GetAddressAndTypeAndDivider(ref s, ref a));
        Assert.True(a.NegPrefix && a.PercentPrefix);

        // For a literal the minus sign still sets NegPrefix, and it is stripped from the string.
        s = "-50";
        Assert.False(mm.GetAddressAndTypeAndDivider(ref s, ref a));
        Assert.True(a.NegPrefix);
        Assert.Equal("50", s);
    }

    [Fact]
    public void A_change_is_reported_once_then_not_again()
    {
        // Bytes 1 and 2 hold 0x34 and 0x12, so W1 reads little-endian as 0x1234. GetValue returns
        // true only when the value differs from the previous read.
        var mm = Memory(0, 0x34, 0x12, 0);
        var a = Cleared();
        mm.GetAddressAndType("W1", ref a);
        Assert.True(mm.GetValue(ref a));
        Assert.Equal(0x1234, a.ActVal);
        Assert.False(mm.GetValue(ref a));
    }

    [Fact]
    public void SetValue_is_read_back_and_a_bit_address_touches_only_its_bit()
    {
        var mm = Memory(new byte[8]);
        var w = Cleared();
        // D4 is written and then read back through a separate address, so -2 survives the round
        // trip as a signed value.
        mm.GetAddressAndType("D4", ref w);
        w.ActVal = -2;
        mm.SetValue(ref w);
        var r = Cleared();
        mm.GetAddressAndType("D4", ref r);
        Assert.True(mm.GetValue(ref r));
        Assert.Equal(-2, r.ActVal);

        var bit = Cleared();
        // B1.2 is bit 2 of byte 1. Setting it on 0x81 ORs in 0x04 to give 0x85 and leaves the
        // other bits alone.
        mm.GetAddressAndType("B1.2", ref bit);
        mm.ReadMemory[1] = 0x81;
        bit.ActVal = 1;
        mm.SetValue(ref bit);
        Assert.Equal(0x85, mm.ReadMemory[1]);
        mm.ReadMemory[1] = 0x81;
        // With bit 2 clear in 0x81 the bit reads 0, a change from 1, so GetValue returns true.
        Assert.True(mm.GetValue(ref bit));
        Assert.Equal(0, bit.ActVal);
    }

    [Fact]
    public void A_range_axis_spans_MinPos_to_MinPos_plus_Range_across_the_scale()
    {
        var mm = Memory(0xFF, 0xFF);
        var axis = new MCHAxis();
        mm.GetAddressAndType("W0", ref axis.memAddress);
        Assert.True(axis.memRange.Set("-100..300"));
        // The divider is set after the range so that full scale maps onto it. 0xFFFF gives MinPos
        // -100 plus Range 400, which is 300, and 0 gives -100.
        axis.memAddress.SetDividerForRange();
        mm.GetValue(ref axis.memAddress);
        Assert.Equal(300f, axis.GetPos());
        mm.ReadMemory[0] = mm.ReadMemory[1] = 0;
        mm.GetValue(ref axis.memAddress);
        Assert.Equal(-100f, axis.GetPos());
    }

    [Fact]
    public void A_PLC_R_entry_feeds_one_position_component()
    {
        var mm = Memory(0, 0, 0, 0, 200, 0);
        var ro = new RuntimeObject(new object());
        // Px is preset to show that a PY entry leaves the other components alone.
        ro.Px = 7;
        // W4 reads 200 and the divider 10 gives Py 20.
        mm.DecodePlcRPositionCommand("W4/PY/10", ref ro.RuntimePosition, ref ro.PositionRanges);
        Assert.True(mm.GetValues(ref ro.RuntimePosition));
        ro.GetDynamicPosition();
        Assert.Equal(7, ro.Px);
        Assert.Equal(20, ro.Py);

        // B4 reads 200 of the byte's 255 across the range 0..510, so Pz is 200 × 510 / 255 = 400.
        mm.DecodePlcRPositionCommand("B4/PZ0..510", ref ro.RuntimePosition, ref ro.PositionRanges);
        mm.GetValues(ref ro.RuntimePosition);
        ro.GetDynamicPosition();
        Assert.Equal(400, ro.Pz, 9);
    }
}
