// Stand-in for the game's fixed-point maths (BoplFixedMath): a 32.32 fixed-point number and a vector of two.
using System;
using System.Globalization;

namespace BoplFixedMath
{
    public struct Fix : IEquatable<Fix>
    {
        private const double Scale = 4294967296.0;
        private readonly long raw;

        private Fix(long raw)
        {
            this.raw = raw;
        }

        public static readonly Fix Zero = new Fix(0);
        public static readonly Fix One = new Fix(1L << 32);

        public static Fix Min(Fix a, Fix b) => a < b ? a : b;

        public static Fix Max(Fix a, Fix b) => a > b ? a : b;

        public static Fix operator +(Fix a, Fix b) => new Fix(a.raw + b.raw);

        public static Fix operator -(Fix a, Fix b) => new Fix(a.raw - b.raw);

        public static Fix operator -(Fix a) => new Fix(-a.raw);

        /// <summary>The 128-bit product shifted back by 32, from its 32-bit halves.</summary>
        public static Fix operator *(Fix a, Fix b)
        {
            long ah = a.raw >> 32, bh = b.raw >> 32;
            ulong al = (ulong)a.raw & 0xFFFFFFFF, bl = (ulong)b.raw & 0xFFFFFFFF;
            return new Fix((ah * bh << 32) + ah * (long)bl + (long)al * bh + (long)(al * bl >> 32));
        }

        public static Fix operator /(Fix a, Fix b) => new Fix((long)((decimal)a.raw * (decimal)Scale / b.raw));

        public static bool operator <(Fix a, Fix b) => a.raw < b.raw;

        public static bool operator >(Fix a, Fix b) => a.raw > b.raw;

        public static bool operator <=(Fix a, Fix b) => a.raw <= b.raw;

        public static bool operator >=(Fix a, Fix b) => a.raw >= b.raw;

        public static explicit operator Fix(double v) => new Fix((long)Math.Round(v * Scale));

        public static explicit operator Fix(long v) => new Fix(v << 32);

        public static explicit operator double(Fix f) => f.raw / Scale;

        public static explicit operator float(Fix f) => (float)(f.raw / Scale);

        /// <summary>Rounds down, as the integer part of the fixed-point value.</summary>
        public static explicit operator long(Fix f) => f.raw >> 32;

        public bool Equals(Fix other) => raw == other.raw;

        public override bool Equals(object obj) => obj is Fix f && f.raw == raw;

        public override int GetHashCode() => raw.GetHashCode();

        public override string ToString() => (raw / Scale).ToString("0.####", CultureInfo.InvariantCulture);
    }

    public struct Vec2
    {
        public Fix x;
        public Fix y;

        public Vec2(Fix x, Fix y)
        {
            this.x = x;
            this.y = y;
        }

        public static readonly Vec2 down = new Vec2(Fix.Zero, -Fix.One);
    }
}
