/*
 * Priority queue that returns the lowest priority number first and, within one priority, items in
 * the order they were added; a SortedDictionary keeps one FIFO queue per priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVo.Api.Data
{
  public class MinPriorityQueue<T> 
    {
        private SortedDictionary<int, Queue<T>> dictionary = 
            new SortedDictionary<int, Queue<T>>();

        public int Count { get; private set; }

        public bool Empty { get { return this.Count == 0; } }

        public void Enqueue(T value, int priority)
        {
            Count++;
            if (!dictionary.ContainsKey(priority)) { dictionary[priority] = new Queue<T>(); }
            dictionary[priority].Enqueue(value);
        }

        public T Dequeue()
        {
            if (Count == 0)
            {
                throw new Exception("Cannot Dequeue on an empty PriorityQueue");
            }

            Count--;
            // SortedDictionary orders keys ascending, so First is the lowest priority; a bucket is
            // removed when its last item is taken, so First never meets an empty queue.
            var kvp = dictionary.First();
            if (kvp.Value.Count == 1)
            {
                dictionary.Remove(kvp.Key);
            }
            return kvp.Value.Dequeue();
        }
    }
}
