// Stand-in for the game's client API (not the game): positions, vectors and colours.
using System;

namespace Vintagestory.API.MathTools
{
    /// <summary>
    /// A block's position; equal positions are equal keys in hash sets and dictionaries.
    /// </summary>
    public record BlockPos(int X, int Y, int Z)
    {
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }

        public Vec3d(double x, double y, double z) => Set(x, y, z);

        public Vec3d Set(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            return this;
        }

        public Vec3d Add(double x, double y, double z) => Set(X + x, Y + y, Z + z);

        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
    }

    public record Vec3f(float X, float Y, float Z);

    public static class ColorUtil
    {
        /// <summary>
        /// Packs the channels as 0xAARRGGBB.
        /// </summary>
        public static int ToRgba(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;
    }
}
