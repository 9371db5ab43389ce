using System;
using System.Collections.Generic;

namespace Obtanix.Utility
{
    /// <summary>
    /// A queue that hands out the item with the lowest priority value first; items of equal
    /// priority come out in the order they were enqueued.
    /// </summary>
    public class PriorityQueue< T >
    {
        private readonly List< KeyValuePair< int, T > > _items = new List< KeyValuePair< int, T > >();

        public int Count { get { return _items.Count; } }

        public void Enqueue( T item, int priority )
        {
            // after the last item whose priority is not greater, so equal priorities keep arrival order
            int index = _items.Count;
            while ( index > 0 && _items[ index - 1 ].Key > priority )
            {
                --index;
            }
            _items.Insert( index, new KeyValuePair< int, T >( priority, item ) );
        }

        public T Dequeue()
        {
            if ( _items.Count == 0 )
            {
                throw new InvalidOperationException( "The queue is empty" );
            }

            T item = _items[ 0 ].Value;
            _items.RemoveAt( 0 );
            return item;
        }

        public bool Remove( T item )
        {
            int index = _items.FindIndex( entry => EqualityComparer< T >.Default.Equals( entry.Value, item ) );
            if ( index < 0 )
            {
                return false;
            }

            _items.RemoveAt( index );
            return true;
        }
    }
}
