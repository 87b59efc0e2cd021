/*
 * Hands out integer tickets and keeps a value for each in a sorted dictionary guarded by a
 * reader-writer lock, so several threads can issue, read, update and release tickets. NewTicket
 * reserves a number with a default value, Set stores the real value, Get reads it, and Remove
 * frees the number for reuse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WebSupergoo.TaskGarden.Core;
using WebSupergoo.TaskGarden;
using WebSupergoo.TaskGarden.Launcher;


namespace WebSupergoo.TaskGarden.Core
{
    internal sealed class TicketMachine<TValue>
    {
#region Construction & Destruction

        public TicketMachine()
        {
        }

#endregion

#region Type/Const Members

        /// <summary>
        /// Lock wait in milliseconds, which is five minutes; ReaderWriterLock throws
        /// ApplicationException if a lock isn't acquired in time.
        /// </summary>
        const int kTimeout = 300000;

#endregion

#region Member Fields

        int _nextTicketNumber;

        SortedDictionary<int, TValue> _dict = new SortedDictionary<int, TValue>();

        internal int MaxValue = Int32.MaxValue;

        ReaderWriterLock _lock = new ReaderWriterLock();

#endregion

#region Private Member Functions

        IDisposable LockRead()
        {
            return new Utils.RWLockReader(_lock, kTimeout);
        }

        IDisposable LockWrite()
        {
            return new Utils.RWLockWriter(_lock, kTimeout);
        }

#endregion

        public int Count
        {
            get
            {
                using( LockRead() )
                {
                    return _dict.Count;
                }
            }
        }

        public bool Contains(int ticket)
        {
            using( LockRead() )
            {
                return _dict.ContainsKey(ticket);
            }
        }

        public int NewTicket()
        {
            using( LockWrite() )
            {
                // Refuses once Count reaches MaxValue; for example, with MaxValue 3 and tickets 0,
                // 1 and 2 held, the fourth call throws.
                if( _dict.Count == MaxValue ) {
                    throw new OverflowException("No available tickets.");
                }

                // Skips numbers still held: with MaxValue 3, ticket 3 held and the counter at 3,
                // the loop wraps to 0 and goes on from there.
                while(_dict.ContainsKey(_nextTicketNumber))
                {

                    if( _nextTicketNumber == MaxValue )
                    {
                        _nextTicketNumber = 0;
                    }
                    else
                    {
                        ++_nextTicketNumber;
                    }
                }

                _dict.Add(_nextTicketNumber, default(TValue));

                int ticket = _nextTicketNumber;
                _nextTicketNumber = ticket == MaxValue ? 0 : ticket + 1;
                return ticket;
            }
        }

        public TValue Get(int ticket)
        {
            using( LockRead() )
            {
                // An unknown ticket makes the indexer throw KeyNotFoundException, while Set adds a
                // missing ticket and Remove ignores one.
                return _dict[ticket];
            }
        }

        public void Set(int ticket, TValue val)
        {
            using( LockWrite() )
            {
                _dict[ticket] = val;
            }
        }

        public void Remove(int ticket)
        {
            using( LockWrite() )
            {
                _dict.Remove(ticket);
            }
        }
    }
}
