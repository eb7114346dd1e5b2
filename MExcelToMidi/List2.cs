/*
 * Keeps a doubly linked list of struct values with a front and a rear, plus a pool of removed
 * entries chained through next, which newEntry reuses before allocating. count tracks live entries
 * and nEntries counts every entry ever allocated, so checkList can confirm that live plus pooled
 * equals allocated. Subclasses supply entryToString for ToString and may use the protected
 * Entry-level inserts.
 */
namespace MExcelToMidi
{
    using System;
    using System.Text;

    public abstract class List2<T> : IList2<T> where T: struct
    {
        // Fields
        private Entry unused;
        /// <summary>
        /// Total Entry objects allocated; it only grows, since removed entries go to the pool
        /// instead of being dropped.
        /// </summary>
        private uint nEntries;

        // Methods
        protected abstract string entryToString(Entry entry);
        /// <summary>
        /// Passes each value by reference, front to rear, so the handler can change the stored
        /// struct in place; a null handler does nothing.
        /// </summary>
        public void apply(entryHandler<T> handler)
        {
            if (handler != null)
            {
                for (Entry entry = this.front; entry != null; entry = entry.next)
                {
                    handler(ref entry.value);
                }
            }
        }

        public virtual void clear()
        {
            while (!this.empty)
            {
                this.removeFromFront();
            }
            // Recycling has already brought count down to zero; this leaves it at zero regardless.
            this.count = 0;
        }

        // Properties
        public uint count { get; private set; }
        public bool empty
        {
            get
            {
                return (this.front == null);
            }
        }
        /// <summary>
        /// Walks back from the rear while cond holds and links the new entry after the first entry
        /// where it fails, or at the front if it holds for every entry. Example: for values 1, 3, 5
        /// and cond v &gt; 4, the walk passes 5, stops at 3, and the value goes between 3 and 5.
        /// cond is never called on an empty list.
        /// </summary>
        public void insertAfter(condition<T> cond, T value)
        {
            Entry entry = this.newEntry(value);
            if (this.empty)
            {
                this.insertAtFront(entry);
            }
            else
            {
                Entry rear = this.rear;
                while (cond(rear.value))
                {
                    rear = rear.prev;
                    if (rear == null)
                    {
                        this.insertAtFront(entry);
                        return;
                    }
                }
                if (rear.next == null)
                {
                    this.insertAtRear(entry);
                }
                else
                {
                    entry.prev = rear;
                    entry.next = rear.next;
                    rear.next.prev = entry;
                    rear.next = entry;
                }
            }
        }

        public void insertAtFront(T value)
        {
            this.insertAtFront(this.newEntry(value));
        }

        public void insertAtRear(T value)
        {
            this.insertAtRear(this.newEntry(value));
        }

        public T removeFromFront()
        {
            if (this.front == null)
            {
                throw new Exception("removeFromFront: list is empty");
            }
            T value = this.front.value;
            // next must be read before recycle, which overwrites front.next with the pool link.
            Entry next = this.front.next;
            if (this.front == this.rear)
            {
                this.rear = null;
            }
            else
            {
                next.prev = null;
            }
            this.recycle(this.front);
            this.front = next;
            return value;
        }

        public T removeFromRear()
        {
            if (this.rear == null)
            {
                throw new Exception("removeFromRear: list is empty");
            }
            T value = this.rear.value;
            Entry prev = this.rear.prev;
            if (this.front == this.rear)
            {
                this.front = null;
            }
            else
            {
                prev.next = null;
            }
            this.recycle(this.rear);
            this.rear = prev;
            return value;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder("EventList ====================\n");
            for (Entry entry = this.front; entry != null; entry = entry.next)
            {
                builder.Append(this.entryToString(entry) + "\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Pushes the entry onto the pool by reusing its next link, so the entry must already be
        /// unlinked from the live list; prev is left as it is.
        /// </summary>
        private void recycle(Entry entry)
        {
            this.count--;
            entry.next = this.unused;
            this.unused = entry;
        }

        // Properties
        protected Entry front { get; private set; }
        protected Entry rear { get; private set; }

        /// <summary>
        /// Counts the entry as live at once, before the caller links it in; a pooled entry keeps
        /// its old links, which every insert path overwrites.
        /// </summary>
        protected Entry newEntry(T value)
        {
            this.count++;
            if (this.unused == null)
            {
                this.nEntries++;
                return new Entry(value);
            }
            Entry unused = this.unused;
            this.unused = unused.next;
            unused.value = value;
            return unused;
        }

        /// <summary>
        /// Forward and backward walks must agree with each other and with count, and live plus
        /// pooled entries must equal nEntries; any mismatch throws.
        /// </summary>
        protected void checkList()
        {
            Entry entry;
            uint count1 = 0, count2 = 0;
            for (entry = this.front; entry != null; entry = entry.next)
            {
                count1++;   
            }
 
            for (entry = this.rear; entry != null; entry = entry.prev)
            {
                count2++;
            }
            if (count1 != count2)
            {
                string message = "Entrylist count1 = " + count1 + " !=  count2 = " + count2;
                throw new Exception(message);
            }
            
            if (count1 != count)
            {
                string message = "Entrylist count1 = " + count1 + " !=  count = " + this.count;
                throw new Exception(message);
            }
            for (count2 = 0, entry = this.unused; entry != null; entry = entry.next)
            {
                count2++;
            }
            if ((count1 + count2) != this.nEntries)
            {
                string message = "Entrylist count1+count2 = " + (count1 + count2) + " !=  Entry.nEntries = " + this.nEntries;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// A null entry is ignored. On an empty list the entry becomes both front and rear;
        /// otherwise the old front is pointed back at it.
        /// </summary>
        protected void insertAtFront(Entry newFront)
        {
            if (newFront != null)
            {
                newFront.next = this.front;
                if (this.rear == null)
                {
                    this.rear = newFront;
                }
                else
                {
                    this.front.prev = newFront;
                }
                this.front = newFront;
                this.front.prev = null;
            }
        }

        /// <summary>
        /// Mirrors insertAtFront at the other end; a null entry is ignored.
        /// </summary>
        protected void insertAtRear(Entry newRear)
        {
            if (newRear != null)
            {
                newRear.prev = this.rear;
                if (this.front == null)
                {
                    this.front = newRear;
                }
                else
                {
                    this.rear.next = newRear;
                }
                this.rear = newRear;
                this.rear.next = null;
            }
        }

        // Nested Types
        protected class Entry
        {
            // Fields
            public Entry prev;
            public Entry next;
            public T value;

            // Methods
            public Entry(T value)
            {
                this.value = value;
            }
        }
        public delegate bool condition(T value);
        public delegate void entryHandler(ref T entryValue);
    }
}
