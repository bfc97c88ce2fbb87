using System;

namespace ZentaRia
{
    /// <summary>
    /// Struct to performe operations with net speed from some 
    /// regisetered network operation of bytes.
    /// </summary>
    public struct NetSpeed : IEquatable<NetSpeed>, IComparable<NetSpeed>, IComparable
    {
        /// <summary>
        /// Empty struct.
        /// </summary>
        public static NetSpeed Empty = new NetSpeed();

        /// <summary>
        /// Shared by every instance, Empty and default(NetSpeed) too.
        /// </summary>
        private static readonly string[] _abrev = new string[] { "B/s", "KB/s", "MB/s", "GB/s", "TB/s" };
        private long _bytes;
        private TimeSpan _time;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetSpeed"/> struct.
        /// </summary>
        /// <param name="bytes">The number of bytes tranfered.</param>
        /// <param name="time">The time spended to operation.</param>
        public NetSpeed(long bytes, TimeSpan time)
        {
            _bytes = bytes;
            _time = time;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetSpeed"/> struct.
        /// </summary>
        /// <param name="bytes">The number of bytes tranfered.</param>
        /// <param name="time">The time spended to operation.</param>
        public NetSpeed(SizeSpan bytes, TimeSpan time) : this((long)bytes, time) { }

        private double TransferRate
        {
            // Double division, so zero time gives Infinity, or NaN when bytes is also zero,
            // instead of an exception. For example, 10,485,760 bytes in 5 s gives 2,097,152 B/s.
            get { return _bytes / _time.TotalSeconds; }
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>
        /// A 32-bit signed integer that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance precedes <paramref name="other"/> in the sort order.  Zero This instance occurs in the same position in the sort order as <paramref name="other"/>. Greater than zero This instance follows <paramref name="other"/> in the sort order.
        /// </returns>
        public int CompareTo(NetSpeed other)
        {
            // Order and equality use the rate only, so 1000 bytes in 1 s equals 2000 bytes in 2 s.
            return TransferRate.CompareTo(other.TransferRate);
        }

        /// <summary>
        /// Compares this instance to a specified object and returns an integer that indicates whether the value of this instance is less than, equal to, or greater than the value of the specified object.
        /// </summary>
        /// <param name="obj">An object that evaluates to a <see cref="NetSpeed"/>.</param>
        /// <returns>
        /// A signed number indicating the relative values of this instance and the <paramref name="obj"/> parameter. Value Description Less than zero This instance is less than <paramref name="obj"/>. Zero This instance is equal to <paramref name="obj"/>. Greater than zero This instance is greater than <paramref name="obj"/>.
        /// </returns>
        public int CompareTo(object obj)
        {
            // A non-NetSpeed object throws InvalidCastException, and null throws
            // NullReferenceException on unboxing.
            return CompareTo((NetSpeed)obj);
        }

        /// <summary>
        /// Indicates whether the current net speed value is equal to another net speed value.
        /// </summary>
        /// <param name="other">A net speed value to compare with the current net speed value.</param>
        /// <returns>
        /// true if the current instance and <paramref name="other"/> represent the same value; otherwise, false.
        /// </returns>
        public bool Equals(NetSpeed other)
        {
            return TransferRate.Equals(other.TransferRate);
        }

        /// <summary>
        /// Converts the numeric value of the current <see cref="ZentaRia.NetSpeed"/> object to its equivalent string representation.
        /// </summary>
        /// <returns>The string representation of the transfer rate, rounded and followed by its unit.</returns>
        public override string ToString()
        {
            int level;
            // level indexes _abrev, so it must stay in 0..4. "{0:0}" rounds the value to a whole
            // number.
            var value = SizeSpan.GetLevel(TransferRate, out level);
            return String.Format("{0:0} {1}", value, _abrev[level]);
        }
    }
}
