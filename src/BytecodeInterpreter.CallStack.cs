/*
 * Holds entries keyed by an end and start pair, kept sorted by Entry.CompareTo, together with a
 * stack of positions in that list. Register finds or inserts the entry for a pair and adds an item
 * to it. SetIndex pushes the positions of entries whose end matches, and Peek and Pop read through
 * the top position. Pushed positions are plain list indexes, so a Register insert made after
 * SetIndex shifts entries under them.
 */
using System;
using System.Collections.Generic;

public partial class BytecodeInterpreter
{
    private sealed class CallStack : IIndexStore
    {
        private Stack<int> indexStack = new Stack<int>();
        private List<Entry> items = new List<Entry>();

        public Entry Peek()
        {
            return this.items[this.indexStack.Peek()];
        }

        public int Depth()
        {
            return this.indexStack.Count;
        }

        public Entry Pop()
        {
            return this.items[this.indexStack.Pop()];
        }

        /// <summary>
        /// Always reports 0, whatever has been pushed.
        /// </summary>
        public override int GetIndex()
        {
            return 0;
        }

        public override void SetIndex(int x)
        {
            // Every match is pushed in list order, so with duplicate ends Peek sees the last
            // matching entry; no match pushes nothing.
            for (int index = 0; index < this.items.Count; index++)
            {
                if (this.items[index].GetEnd() == x)
                {
                    this.indexStack.Push(index);
                }
            }
        }

        public void Register(int end, int start, byte kind, int first, int second)
        {
            Entry entry = null;
            for (int index = 0; index < this.items.Count; index++)
            {
                Entry candidate = this.items[index];
                if (candidate.GetEnd() == end && candidate.GetStart() == start)
                {
                    entry = candidate;
                    break;
                }
            }
            if (entry == null)
            {
                entry = new Entry(end, start);
                bool inserted = false;
                for (int index = 0; index < this.items.Count; index++)
                {
                    // Strict less-than places a new entry after any entry it compares equal to.
                    if (entry.CompareTo(this.items[index]) < 0)
                    {
                        this.items.Insert(index, entry);
                        inserted = true;
                        break;
                    }
                }
                if (!inserted)
                {
                    this.items.Add(entry);
                }
            }
            entry.AddItem(kind, first, second);
        }
    }
}
