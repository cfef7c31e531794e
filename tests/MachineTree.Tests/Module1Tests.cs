/*
 * These tests exercise Module1 helpers: the Pow used for zoom, move tracking kept in data attached
 * to a session prim, and the CommonFunctions handling of a null solid and of an assembly whose
 * solid has no data. Session objects are created and destroyed inside each test.
 */
using System;
using Xunit;

public unsafe class Module1Tests
{
    [Fact]
    public void Pow_gives_the_zoom_factor_and_the_reciprocal_for_negative_exponents()
    {
        // ViewZoom(240) zooms by 1.1 to the power -2.
        Assert.Equal(1.21, Module1.Pow(1.1, 2), 12);
        // The integer division 240 / -120 gives -2, and the negative exponent yields the
        // reciprocal 1 / 1.21.
        Assert.Equal(1 / 1.21, Module1.Pow(1.1, 240 / -120), 12);
        Assert.Equal(243, Module1.Pow(3, 5));
        // Zero to the power zero is 1, and zero to a negative power gives the reciprocal of 0,
        // positive infinity.
        Assert.Equal(1, Module1.Pow(0, 0));
        Assert.Equal(double.PositiveInfinity, Module1.Pow(0, -1));
    }

    [Fact]
    public void Move_tracking_is_kept_in_the_data_attached_to_a_session_prim()
    {
        using (var engine = new XSimGph.MWEngine(IntPtr.Zero))
        {
            void* session = Module1.LiSessionCreate(0);
            double* box = stackalloc double[6];
            // The first three values stay 0 and the last three are 1, which sets up a unit box.
            box[3] = box[4] = box[5] = 1;
            _LtSessionPrim* solid = Module1.LiSessionAddPrim(session, Module1.LiPrimitiveCreateBoxSolid(box, 0));
            // A newly added prim carries no data until one is attached.
            Assert.True(Module1.GetSessionPrimData(solid) == null);
            SessionPrimData* data = Module1.AttachSessionPrimData(Module1.new_SessionPrimData(), solid);
            SessionPrimData* d = Module1.GetSessionPrimData(solid);
            Assert.True(d == data);

            double* p = stackalloc double[3];
            p[0] = 10; p[1] = 0; p[2] = 0;
            // A move starts at X 10 and updates to 12. ApplyMove adds the offset (2, 0, 0) to (5,
            // 5, 5), giving (7, 5, 5).
            Module1.BeginMove(d, p);
            p[0] = 12;
            Module1.UpdateMove(d, p);
            double* pos = stackalloc double[3];
            pos[0] = pos[1] = pos[2] = 5;
            Module1.ApplyMove(d, pos);
            Assert.Equal(new[] { 7.0, 5, 5 }, new[] { pos[0], pos[1], pos[2] });

            p[0] = 13; p[1] = 4;
            // EndMove at (13, 4, 0) gives an offset from the start (10, 0, 0) of (3, 4, 0), which
            // is applied to the origin.
            Module1.EndMove(d, p);
            pos[0] = pos[1] = pos[2] = 0;
            Module1.ApplyMove(d, pos);
            Assert.Equal(new[] { 3.0, 4, 0 }, new[] { pos[0], pos[1], pos[2] });

            // After ResetMove, ApplyMove leaves the position unchanged.
            Module1.ResetMove(d);
            pos[0] = pos[1] = pos[2] = 0;
            Module1.ApplyMove(d, pos);
            Assert.Equal(new[] { 0.0, 0, 0 }, new[] { pos[0], pos[1], pos[2] });

            // Deleting the data also detaches it, so the prim reads as having none.
            Module1.DeleteSessionPrimData(d);
            Assert.True(Module1.GetSessionPrimData(solid) == null);
            Module1.LiSessionDestroy(session);
        }
    }

    [Fact]
    public void A_missing_solid_reads_as_the_identity_frame_at_the_origin_and_a_solid_without_data_is_no_dummy()
    {
        double* v = stackalloc double[12];
        // The position slots start at 7 to show that the call overwrites them.
        v[9] = v[10] = v[11] = 7;
        // A null solid returns false yet still writes the X axis (1, 0, 0) and the origin.
        Assert.False(CommonFunctions.GetSessionSolidAxesAndPosition(null, v, v + 3, v + 6, v + 9));
        Assert.Equal(new double[] { 1, 0, 0, 0, 0, 0 }, new[] { v[0], v[1], v[2], v[9], v[10], v[11] });

        void* session = Module1.LiSessionCreate(0);
        void* assembly = Module1.LiViAssemblyCreate(session);
        double* box = stackalloc double[6];
        box[3] = box[4] = box[5] = 1;
        // One plain box with no attached data is enough to make the assembly neither empty nor
        // dummy-only.
        Module1.LiViAssemblyAddSolid(assembly, Module1.LiSessionAddPrim(session, Module1.LiPrimitiveCreateBoxSolid(box, 0)));
        Assert.False(CommonFunctions.IsEmptyOrDummyOnlyAssembly(assembly));
        Module1.LiSessionDestroy(session);
    }
}
