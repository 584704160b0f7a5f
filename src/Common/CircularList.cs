using System.Collections.Generic;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// A type of list that provides access to an index rolls over 
    /// when it hits its last element.
    /// </summary>
    /// <typeparam name="T">The type of list</typeparam>
    public class CircularList<T> : List<T>
    {
        
        /// <summary>
        /// Sets the index to a specific index
        /// </summary>
        /// <param name="circularList">The circular list to initialize this list.</param>
        public CircularList(CircularList<T> circularList) : base(circularList)
        {
        }

        /// <summary>
        /// Sets the index to default position
        /// </summary>
        public CircularList()
        {
        }

        /// <summary>
        /// Private variable to use with the NextOrFirst method, which increments and
        /// wraps the index.
        /// </summary>
        private int currIndex = 0;

        public T GetNextOrFirst()
        {
            // An empty list returns default(T) and leaves the index as it is.
            if (Count == 0) { return default(T); }

            // Wraps the index here rather than after the increment, so it also stays valid after
            // items are removed.
            if (currIndex >= Count)
            {
                currIndex = 0;
            }
            return this[currIndex++];
        }

        /// <summary>
        /// Resets circular list index to 0.
        /// </summary>
        public void Reset()
        {
            currIndex = 0;
        }
    }
}
