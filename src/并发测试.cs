/*
 * Tests that show how System.Transactions isolation levels behave against the database through
 * TestEntities. Before each test, initialization leaves exactly one row. Each test opens an outer
 * TransactionScope on the test thread and queues work to a thread pool thread that runs its own
 * scope. The test thread waits on an AutoResetEvent, then rethrows any exception the worker
 * captured, so a failed assertion on the worker fails the test. No outer scope calls Complete, so
 * its own writes roll back when it is disposed.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Transactions;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace TSTest
{
    /// <summary>
    /// 并发测试的摘要描述
    /// </summary>
    [TestClass]
    public class 并发测试
    {
        /// <summary>
        /// Runs before every test method: it removes each row, adds one named row and saves, so
        /// each test starts from a count of 1.
        /// </summary>
        [TestInitialize]
        public void 初始化数据()
        {
            using (TestEntities context = new TestEntities())
            {
                foreach (Table item in context.Tables)
                {
                    context.Tables.Remove(item);
                }
                context.Tables.Add(new Table()
                {
                    Id = System.Guid.NewGuid(),
                    Name = "张小红"
                });
                // This single SaveChanges sends the deletes and the insert together.
                context.SaveChanges();
            }
        }

        #region 脏读测试
        /// <summary>
        /// 脏读测试
        /// </summary>
        [TestMethod]
        public void 脏读_测试()
        {
            // Confirms the starting count of 1 before the transaction adds a second row.
            using (TestEntities context = new TestEntities())
            {
                Assert.AreEqual(1, context.Tables.Count());
            }
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            ExceptionDispatchInfo workerError = null;
            TransactionOptions options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            TransactionOptions options2 = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadUncommitted
            };
            // The outer scope never calls Complete, so the insert made inside it is rolled back
            // when the scope is disposed.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, options))
            {
                //不提交持久化数据
                using (TestEntities context = new TestEntities())
                {
                    context.Tables.Add(new Table()
                    {
                        Id = System.Guid.NewGuid(),
                        Name = "赵大海"
                    });
                    // The row is written inside the open outer transaction but stays uncommitted
                    // while the test thread waits below.
                    context.SaveChanges();
                }

                // Transaction.Current does not flow to a pool thread by default, so the worker's
                // Required scope starts a separate transaction.
                ThreadPool.QueueUserWorkItem(data =>
                {
                    try
                    {
                        using (new TransactionScope(TransactionScopeOption.Required, options2))
                        {
                            using (TestEntities context = new TestEntities())
                            {
                                // Read uncommitted sees the other transaction's unsaved insert,
                                // giving 2 rows. A failure here is kept and thrown again on the
                                // test thread.
                                Assert.AreEqual(2, context.Tables.Count());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Capturing keeps the original stack trace, so the rethrow on the test
                        // thread reports where the worker failed.
                        workerError = ExceptionDispatchInfo.Capture(e);
                    }

                    // Set runs after success and after a caught failure, so the WaitOne below is
                    // released in both cases.
                    autoResetEvent.Set();
                });

                // Waiting here keeps the outer transaction open and its insert uncommitted while
                // the worker counts rows.
                autoResetEvent.WaitOne();
                workerError?.Throw();
            }

            // With the outer scope disposed without Complete, the count is back to 1: 1 from setup
            // plus 0 kept.
            using (TestEntities context = new TestEntities())
            {
                Assert.AreEqual(1, context.Tables.Count());
            }
        }
        #endregion

        #region 不可重复读测试
        /// <summary>
        /// 不可重复读测试
        /// </summary>
        [TestMethod]
        public void 不可重复读_测试()
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            ExceptionDispatchInfo workerError = null;
            TransactionOptions options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            TransactionOptions options2 = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // The outer transaction reads the name, the worker changes and commits it, and the
            // outer transaction reads again; the two reads differ.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, options))
            {
                using (TestEntities context = new TestEntities())
                {
                    Assert.AreEqual("张小红", context.Tables.First().Name);
                }

                ThreadPool.QueueUserWorkItem(data =>
                {
                    try
                    {
                        using (TransactionScope innerScope = new TransactionScope(TransactionScopeOption.Required, options2))
                        {
                            using (TestEntities context = new TestEntities())
                            {
                                // First loads the single row from setup and tracks it, so
                                // SaveChanges sends the new Name as an update.
                                context.Tables.First().Name = "赵大海";
                                context.SaveChanges();
                            }
                            // Completing commits the update when innerScope is disposed, which
                            // happens before the test thread is released.
                            innerScope.Complete();
                        }
                    }
                    catch (Exception e)
                    {
                        workerError = ExceptionDispatchInfo.Capture(e);
                    }

                    autoResetEvent.Set();
                });

                autoResetEvent.WaitOne();
                workerError?.Throw();

                using (TestEntities context = new TestEntities())
                {
                    // Inside the same outer transaction, the second read returns "赵大海" where the
                    // first returned "张小红". The committed change remains until the next
                    // initialization resets the table.
                    Assert.AreEqual("赵大海", context.Tables.First().Name);
                }
            }
        }
        #endregion

        #region 幻读测试
        /// <summary>
        /// 幻读测试
        /// </summary>
        [TestMethod]
        public void 幻读_测试()
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            ExceptionDispatchInfo workerError = null;
            TransactionOptions options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.RepeatableRead
            };
            TransactionOptions options2 = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // RepeatableRead keeps rows already read from changing but does not stop new rows
            // being inserted, so the worker's committed insert can appear in a recount.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, options))
            {
                using (TestEntities context = new TestEntities())
                {
                    Assert.AreEqual(1, context.Tables.Count());
                }

                ThreadPool.QueueUserWorkItem(data =>
                {
                    try
                    {
                        using (TransactionScope innerScope = new TransactionScope(TransactionScopeOption.Required, options2))
                        {
                            using (TestEntities context = new TestEntities())
                            {
                                context.Tables.Add(new Table()
                                {
                                    Id = System.Guid.NewGuid(),
                                    Name = "赵大海"
                                });
                                context.SaveChanges();
                            }
                            innerScope.Complete();
                        }
                    }
                    catch (Exception e)
                    {
                        workerError = ExceptionDispatchInfo.Capture(e);
                    }

                    autoResetEvent.Set();
                });

                autoResetEvent.WaitOne();
                workerError?.Throw();

                using (TestEntities context = new TestEntities())
                {
                    // The second count in the same outer transaction is 2: 1 from setup plus the
                    // row the worker committed.
                    Assert.AreEqual(2, context.Tables.Count());
                }
            }
        }
        #endregion
    }
}
