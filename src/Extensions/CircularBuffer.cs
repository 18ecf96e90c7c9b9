/*
 * Fixed-capacity ring buffer that keeps insertion order: Add overwrites the oldest element once
 * full, while AddToLastPosition shifts everything left instead. A start index marks the logical
 * first element, and the indexer, the enumerator and the resize helpers all translate logical
 * positions through it. While the buffer is not full the start index stays 0, so appending writes
 * straight to the next free slot. Add, Clear, the indexer setter and positive resizes raise
 * PropertyChanged with the name "CircularBuffer".
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Extensions
{
    public class CircularBuffer<T> : IEnumerable<T>
    {
        /// <summary>
        /// Physical storage; its length is the capacity, while Length counts the elements actually
        /// stored.
        /// </summary>
        protected T[] array;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Physical slot of logical element 0; it moves only when Add overwrites in a full buffer,
        /// and Clear and resizing reset it to 0.
        /// </summary>
        private int firstElementPosition = 0;
        public int Length { get; private set; }

        /// <summary>
        /// Capacity last requested through the constructor or a positive Resize.
        /// </summary>
        public int Size { get; private set; }

        public CircularBuffer(int size)
        {
            array = new T[size];
            this.Size = size;
        }

        public T this[int index]
        {
            get
            {
                // Number of slots from the start index to the end of storage; logical indexes
                // below it sit after the start, and the rest wrap to the front. Example: capacity
                // 4 with start 1 puts logical 0..3 at slots 1, 2, 3, 0.
                int valuesPosition = array.Length - firstElementPosition;
                if (index < valuesPosition)
                {
                    return array[index + firstElementPosition];
                }
                else
                {
                    return array[index - valuesPosition];
                }
            }
            set
            {
                // Writes are limited to stored elements, so an index past Length raises
                // ArgumentException instead of growing the buffer.
                if (index < Length)
                {
                    int valuesPosition = array.Length - firstElementPosition;
                    array[index < valuesPosition ? index + firstElementPosition : index - valuesPosition] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CircularBuffer"));
                }
                else
                {
                    throw new ArgumentException("Index out of bounds");
                }
            }
        }

        public void Add(T element)
        {
            if (array.Length == 0)
                return;

            // The buffer is not full yet, so the start index is 0 and slot Length is the logical
            // end.
            if (Length < array.Length)
            {
                array[Length] = element;
                Length++;
            }
            else
            {
                // Full: the oldest slot takes the new element and the start moves past it.
                // Example: capacity 3 holding a, b, c; adding d gives slots d, b, c with start 1,
                // read as b, c, d.
                array[firstElementPosition] = element;
                firstElementPosition++;

                // Length equals the capacity here, so this wraps the start index at the end of
                // storage.
                if (firstElementPosition == Length)
                {
                    firstElementPosition = 0;
                }
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CircularBuffer"));
        }

        public void AddToLastPosition(T element)
        {
            if (array.Length == 0)
                return;

            if (Length < array.Length)
            {
                array[Length] = element;
                Length++;
            }
            else
            {
                // Unlike Add, this keeps the start index fixed and shifts every element left in
                // logical order, costing time linear in the size.
                for (int i = 0; i < Length - 1; i++)
                    array[(firstElementPosition + i) % Length] = array[(firstElementPosition + i + 1) % Length];
                array[(firstElementPosition + Length - 1) % Length] = element;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CircularBuffer"));
        }

        public void Resize(int size)
        {
            // A non-positive size empties the buffer to a zero-length array, after which Add and
            // AddToLastPosition do nothing; Size is left unchanged and no event is raised.
            if (size <= 0)
            {
                array = [];
                firstElementPosition = 0;
                Length = 0;
                return;
            }

            Size = size;

            if (size < array.Length)
            {
                DecreaseSize(size);
            }
            else if (size > array.Length)
            {
                IncreaseSize(size);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CircularBuffer"));
        }

        public void Clear()
        {
            Array.Clear(array, 0, array.Length);
            firstElementPosition = 0;
            Length = 0;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CircularBuffer"));
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Reads from the start index to the end, then the wrapped slots before it; while the
            // buffer is not full the start is 0 and only the first Length slots are read.
            for (int i = firstElementPosition; i < Length; i++)
            {
                yield return array[i];
            }

            for (int i = 0; i < firstElementPosition; i++)
            {
                yield return array[i];
            }
        }

        public Collection<T> ToList()
        {
            // The stored elements in logical order, as ToArray gives them.
            return new Collection<T>(ToArray());
        }

        public T[] ToArray()
        {
            if (array != null)
            {
                // A new array in logical order, so the buffer's own storage is untouched.
                return Enumerable.ToArray(this);
            }
            else
                return new T[this.Length];
        }

        public T GetLast()
        {
            if (array != null && Length > 0)
            {
                // Goes through the indexer, so the newest element in logical order is returned
                // even after wrapping.
                return this[Length - 1];
            }
            else
            {
                // Trate o caso em que o array é nulo ou tem tamanho zero.
                return default;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private void IncreaseSize(int size)
        {
            T[] newArray = new T[size];
            // Length minus start is the run up to the end of storage, and the start index is how
            // many wrapped slots follow. Example: capacity 4 full with start 1, grown to 6, copies
            // slots 1, 2, 3 and then slot 0, leaving two free slots for later appends.
            int values = Length - firstElementPosition;
            int emptySpaces = Length - values;

            Array.Copy(array, firstElementPosition, newArray, 0, values);
            if (emptySpaces > 0)
            {
                Array.Copy(array, 0, newArray, values, emptySpaces);
            }

            array = newArray;
            firstElementPosition = 0;
            // Resize raises the event again after this returns.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CircularBuffer"));
        }

        private void DecreaseSize(int size)
        {
            T[] newArray = new T[size];
            // Keeps the first size slots in logical order from the start index: those up to the
            // end of storage, then the wrapped ones.
            int values = Math.Min(size, array.Length - firstElementPosition);
            int emptySpaces = size - values;

            Array.Copy(array, firstElementPosition, newArray, 0, values);
            if (emptySpaces > 0)
            {
                Array.Copy(array, 0, newArray, values, emptySpaces);
            }

            array = newArray;
            firstElementPosition = 0;
            // Example: capacity 5 full with start 3, shrunk to 3, copies slots 3 and 4 and then
            // slot 0, keeping the three oldest elements.
            Length = Math.Min(size, Length);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CircularBuffer"));
        }
    }
}
