using System;

namespace ZentaRia {
    /// <summary>
    /// Fornece informações sobre o tamanho de um objeto, de forma que seja fácil converter para outros tamanhos.
    /// Ex.: um valor de 1024Kb retornaria como 1Mb.
    /// </summary>
    public struct SizeSpan : IComparable, IComparable<SizeSpan>, IEquatable<SizeSpan> {
        private static readonly string[] _abrev = new[] { "B", "Kb", "Mb", "Gb", "Tb" };

        private long _size;
        /// <summary>
        /// Retorna o tamanho inicial informado para criação do objeto.
        /// </summary>
        public SizeSpan(long sizeInBytes) {
            _size = sizeInBytes;
        }

        public static implicit operator SizeSpan(int bytes) {
            return new SizeSpan(bytes);
        }

        public static implicit operator SizeSpan(long bytes) {
            return new SizeSpan(bytes);
        }

        /// <summary>
        /// Returns the raw byte count.
        /// </summary>
        public static implicit operator long(SizeSpan size) {
            return size._size;
        }

        /// <summary>
        /// Compara os dois objetos.
        /// </summary>
        public int CompareTo(object obj) {
            // A non-SizeSpan argument throws InvalidCastException.
            return CompareTo((SizeSpan)obj);
        }

        /// <summary>
        /// Comapara os dois objetos.
        /// </summary>
        public int CompareTo(SizeSpan other) {
            return _size.CompareTo(other._size);
        }

        /// <summary>
        /// Compara os dois objetos.
        /// </summary>
        public bool Equals(SizeSpan other) {
            return _size.Equals(other._size);
        }

        /// <summary>
        /// Retorna o tamanho formatado em <value>Kb</value>, <value>Mb</value>, etc.
        /// </summary>
        public override string ToString() {
            int level;
            var size = GetLevel(_size, out level);
            // The N format uses the current culture with two decimals, e.g. "1.00 Mb".
            return string.Format("{0:N} {1}", size, _abrev[level]);
        }

        /// <summary>
        /// Divides by 1024 while the value is above 900, so a unit changes before reaching 1024.
        /// For example, 950 bytes gives 0.93 at level 1 (Kb), and 1048576 gives 1 at level 2 (Mb).
        /// </summary>
        internal static double GetLevel(double value, out int level) {
            level = 0;
            while (value > 900) {
                value /= 1024;
                level++;
            }
            return value;
        }
    }
}
