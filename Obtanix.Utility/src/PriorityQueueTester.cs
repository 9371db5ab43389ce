/*
 * NUnit tests that fix the expected behaviour of the generic PriorityQueue. A smaller priority
 * number leaves first, and equal priorities leave in insertion order. Count follows each Enqueue,
 * Dequeue and Remove, and dequeuing from an empty queue throws InvalidOperationException. SetUp
 * gives each test a fresh empty queue of strings, so no test depends on another.
 */
using System;
using NUnit.Framework;

namespace Obtanix.Utility
{
    [ TestFixture ]
    public sealed class PriorityQueueTester
    {
        private PriorityQueue< string > pq;

        [ SetUp ]
        public void SetUp()
        {
            pq = new PriorityQueue< string >();
        }

        [ TearDown ]
        public void TearDown()
        {
        }

        [ Test ]
        public void TestEnqueueing()
        {
            pq.Enqueue( "item one", 1000 );
            Assert.AreEqual( 1, pq.Count, "Enqueuing first item should set count to 1" );

            pq.Enqueue( "item two", 1000 );
            Assert.AreEqual( 2, pq.Count, "Enqueuing second item should set count to 2" );
        }

        [ Test ]
        public void TestDequeueing()
        {
            // enqueue some out of order
            const string highPriorityItem = "high priority item";
            const string mediumPriorityItem = "medium priority item";
            const string lowPriorityItem = "low priority item";

            // Inserted as 500, 100, 200 so that arrival order differs from priority order. The
            // expected dequeue order is 100, 200, 500, so the lowest number is served first.
            pq.Enqueue( lowPriorityItem, 500 );
            pq.Enqueue( highPriorityItem, 100 );
            pq.Enqueue( mediumPriorityItem, 200 );

            // dequeue and make sure they are in the correct order
            string dequeued = pq.Dequeue();
            Assert.AreEqual( 2, pq.Count, "Dequeuing item should set count to 2" );
            Assert.AreEqual( highPriorityItem, dequeued,
                "Dequeuing should retrieve highest priority item" );

            dequeued = pq.Dequeue();
            Assert.AreEqual( 1, pq.Count, "Dequeuing item should set count to 1" );
            Assert.AreEqual( mediumPriorityItem, dequeued,
                "Dequeuing should retrieve medium priority item" );

            dequeued = pq.Dequeue();
            Assert.AreEqual( 0, pq.Count, "Dequeuing final item should set count to 0" );
            Assert.AreEqual( lowPriorityItem, dequeued, "Dequeuing should retrieve next item" );
        }

        [ Test ]
        public void TestDequeueingEqualPriority()
        {
            // Twenty-five items all at priority 500 must come back as item0 through item24, so
            // ties are resolved first in, first out.
            const int numItems = 25;
            var itemList = new string[ numItems ];
            for ( int i = 0; i < itemList.Length; ++i )
            {
                itemList[ i ] = String.Format( "item{0}", i );
                pq.Enqueue( itemList[ i ], 500 );
            }

            for ( int i = 0; i < itemList.Length; ++i )
            {
                Assert.AreEqual( String.Format( "item{0}", i ), pq.Dequeue(),
                    "Equal priority items should dequeue in same order they are enqueued" );
            }
        }

        [ Test ]
        public void TestDequeueWithEmptyQueue()
        {
            // An empty queue must reject Dequeue with InvalidOperationException rather than return
            // a value.
            Assert.That( () => pq.Dequeue(), Throws.InvalidOperationException );
        }

        [ Test ]
        public void TestGrowingQueue()
        {
            // force the queue to grow
            for ( var i = 14; i >= 0; --i )
            {
                // Priorities run 28, 26 and on down to 0, so each new item has the smallest number
                // so far and must move ahead of every item already queued.
                pq.Enqueue( "item" + ( 2 * i ), 2 * i );
            }
            Assert.AreEqual( 15, pq.Count, "Enqueued 15 items, so there should be 15 there" );

            // Priority 15 is odd, so this item must settle between item14 (priority 14) and item16
            // (priority 16).
            pq.Enqueue( "item15", 15 );
            Assert.AreEqual( 16, pq.Count, "Enqueued another, so there should be 16 there" );


            // un-do some of the internal shifting from when this was built
            for ( var i = 0; i < 8; ++i )
            {
                // For i from 0 to 7 this expects item0, item2 and on up to item14, which are the
                // eight priorities below 15.
                string dequeued = pq.Dequeue();
                var itemName = "item" + ( 2 * i ); // adding strings, not actual integer values
                Assert.AreEqual( itemName, dequeued, "Dequeueing problem" );
            }

            string dequeued1 = pq.Dequeue();
            Assert.AreEqual( "item15", dequeued1, "Dequeueing problem" );

            // The remaining seven items, item16 to item28, must follow item15 in ascending
            // priority.
            for ( int i = 8; i <= 14; ++i )
            {
                string dequeued = pq.Dequeue();
                string itemName = "item" + ( 2 * i ); // adding strings, not actual integer values
                Assert.AreEqual( itemName, dequeued, "Dequing problem" );
            }
        }

        [ Test ]
        public void TestRemove()
        {
            const string highPriorityItem = "high";
            const string mediumPriorityItem = "medium";
            const string lowPriorityItem = "low";

            pq.Enqueue( lowPriorityItem, 500 );
            pq.Enqueue( highPriorityItem, 100 );
            pq.Enqueue( mediumPriorityItem, 200 );
            Assert.AreEqual( 3, pq.Count, "Count != 3" );

            // Removing by value takes out the middle item, and the other two must still come out
            // in priority order, 100 then 500.
            pq.Remove( mediumPriorityItem );
            Assert.AreEqual( 2, pq.Count, "Count != 2" );

            string dequeued = pq.Dequeue();
            Assert.AreEqual( 1, pq.Count, "Count != 1" );
            Assert.AreEqual( highPriorityItem, dequeued, "Dequeue did not return " + highPriorityItem );

            dequeued = pq.Dequeue();
            Assert.AreEqual( 0, pq.Count, "Count != 0" );
            Assert.AreEqual( lowPriorityItem, dequeued, "Dequeue did not return " + lowPriorityItem );
        }
    }
}
