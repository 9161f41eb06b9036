// Stand-in for the engine's API: the Input System's ReadOnlyArray, a read-only view of an array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        readonly int start;
        readonly int length;

        /// <summary>
        /// Unity also has a constructor taking a start index and length; this stub has only the
        /// whole-array one.
        /// </summary>
        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
            start = 0;
            length = array?.Length ?? 0;
        }

        public int Count => length;

        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= length) throw new ArgumentOutOfRangeException(nameof(index));
                return array[start + index];
            }
        }

        public Enumerator GetEnumerator() => new Enumerator(array, start, length);
        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);

        public struct Enumerator : IEnumerator<TValue>
        {
            readonly TValue[] array;
            readonly int start, end;
            int index;

            internal Enumerator(TValue[] array, int start, int length)
            {
                this.array = array;
                this.start = start;
                end = start + length;
                index = start - 1;
            }

            public bool MoveNext() => ++index < end;
            public void Reset() => index = start - 1;
            public TValue Current => array[index];
            object IEnumerator.Current => Current;
            public void Dispose() { }
        }
    }
}
