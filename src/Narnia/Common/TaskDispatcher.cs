/*
 * Runs one TaskHandler over a fixed set of task objects and returns once they are finished. With
 * one task, or with one worker, Execute runs them on the calling thread; otherwise it starts up to
 * workerCount TaskWorker instances on pool threads. Each worker runs one task, then reports
 * through ReportTaskDone, which under a lock on the dispatcher counts the task and either gives
 * that worker the next queued task or stops it. A stopped worker sets its AutoResetEvent, and
 * Execute waits on all of them before rethrowing any recorded error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections;
using Carpa.Logging;

namespace Narnia.Common
{
    /// <summary>
    /// Returns true to keep receiving tasks; in the threaded path, false or a thrown exception
    /// empties the queue so no further task starts.
    /// </summary>
    public delegate bool TaskHandler(object task);

    /// <summary>
    /// 分发器，实现多线程并行执行大量的相同的任务，等所有任务完成后返回
    /// </summary>
    public class TaskDispatcher
    {
        private int workerCount;//分发器中工人数（线程数）

        private TaskHandler handler;//处理函数

        /// <summary>
        /// Shared by Execute and the pool threads in the threaded path, so access there happens
        /// under lock(this); tasks are taken in the order given.
        /// </summary>
        private Queue waitTasks = new Queue();//未处理的任务

        private int taskCount;//任务总数

        private int doneCount = 0;//处理了的任务数

        private AutoResetEvent[] waitEvents;//等待信号列表

        /// <summary>
        /// Set when a report says to stop: the thrown exception, or null when the handler only
        /// returned false, so Execute rethrows only a real exception.
        /// </summary>
        private Exception lastError;//最后一个异常

        /// <summary>
        /// 构造任务分发器
        /// </summary>
        public TaskDispatcher(TaskHandler handler, int workerCount, params object[] tasks)
        {
            this.handler = handler;
            this.workerCount = workerCount;

            this.taskCount = tasks.Length;
            foreach (var task in tasks)
            {
                waitTasks.Enqueue(task);
            }
        }

        /// <summary>
        /// 构造任务分发器
        /// </summary>
        public TaskDispatcher(TaskHandler handler, params object[] tasks)
            : this(handler, 10, tasks)
        {
        }

        /// <summary>
        /// 判断所有的任务是否已经处理完毕
        /// </summary>
        public bool AllTaskIsDone
        {
            get
            {
                return doneCount == taskCount;
            }
        }

        /// <summary>
        /// 开始执行所有任务
        /// </summary>
        public void Execute()
        {
            if (waitTasks.Count == 0)
                return;

            if (waitTasks.Count == 1)//只有一个任务，直接执行
            {
                // The return value is ignored here, and an exception reaches the caller directly
                // instead of through lastError.
                handler(waitTasks.Dequeue());//在当前线程中执行
                return;
            }

            if (workerCount == 1)//只有一个工人，顺序执行
            {
                bool continued = true;
                // Stops at the first false; an exception also leaves the loop and goes straight to
                // the caller.
                while (waitTasks.Count > 0 && continued)
                {
                    continued = handler(waitTasks.Dequeue());//在当前线程中顺序执行所有任务
                }
                return;
            }

            //万不得已，才使用多线程技术

            int usedWorkerCount = Math.Min(workerCount, waitTasks.Count);
            // Never more workers than tasks: with the default 10 and 3 tasks, 3 workers start with
            // one task each and are stopped on their first report. WaitHandle.WaitAll accepts at
            // most 64 handles, which bounds this count.
            waitEvents = new AutoResetEvent[usedWorkerCount];
            for (int i = 0; i < usedWorkerCount; i++)//创建初始的工人
            {
                waitEvents[i] = new AutoResetEvent(false);
                TaskWorker worker = new TaskWorker(this.handler, this, waitEvents[i]);
                // Workers started earlier may already be reporting and dequeuing on pool threads,
                // so the initial dispatch takes the same lock.
                lock (this)
                {
                    DispatchTask(worker);
                }
            }

            // A worker is stopped only when it reports and finds the queue empty, so this returns
            // after every started task has reported.
            WaitHandle.WaitAll(waitEvents);//等待所有工人做完工作

            if (lastError != null)
                throw lastError;//如果在处理工作的过程中出现过异常，再次抛出

            //所有工作做完，任务执行完毕
            return;
        }

        /// <summary>
        /// 为工人分发任务
        /// </summary>
        private void DispatchTask(TaskWorker worker)
        {
            if (waitTasks.Count == 0)//没有任务，让工人停止工作
            {
                worker.StopDo();
                return;
            }

            object nextTask = waitTasks.Dequeue();//取出一个任务
            worker.Do(nextTask);//让指定工人去做
        }

        /// <summary>
        /// 响应工人汇报的完成情况
        /// </summary>
        private void ReportTaskDone(TaskWorker worker, bool continued, Exception ex)
        {
            lock (this) //锁定分发器的内存，保护数据完整性和一致性
            {
                doneCount++;//报告任务的完成数目
                if (!continued)//工人不希望继续做工作了
                {
                    // Tasks already running on other workers still finish and report; each of
                    // those workers then finds the queue empty and is stopped.
                    waitTasks.Clear();//通知分发器认为任务提前结束了，不需要继续处理了
                    lastError = ex;//报告异常
                }
                DispatchTask(worker);//继续分发下一个任务，或者通知工人停止工作
            }
        }

        /// <summary>
        /// 工人的抽象，用于封装一个线程对象
        /// </summary>
        private class TaskWorker
        {
            private TaskHandler handler;
            private TaskDispatcher dispatcher;
            private bool stopped = false;
            private AutoResetEvent waitEvent;

            public TaskWorker(TaskHandler handler, TaskDispatcher dispatcher, AutoResetEvent waitEvent)
            {
                this.handler = handler; //绑定工人要处理线程的处理函数
                this.dispatcher = dispatcher; //绑定任务分发器
                this.waitEvent = waitEvent;//绑定进度
            }

            /// <summary>
            /// 用自有线程执行任务
            /// </summary>
            public void Do(object task)//用一个线程异步的去处理一个任务
            {
                if (stopped)
                    throw new Exception("该TaskWorker已经停止！");//工人的小线程不做了

                ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadDo), task);//从线程池中取一个线程，异步的调用ThreadDo
            }

            /// <summary>
            /// 线程执行的工作
            /// </summary>
            public void ThreadDo(object task)
            {
                // Stays false when the handler throws, so an exception also ends the whole run.
                bool continued = false;
                Exception ex = null;
                try
                {
                    continued = this.handler(task);//执行处理函数，返回是否需要继续接收新任务
                }
                catch (Exception e)
                {
                    Log.Error("线程池错误：", e);
                    ex = e;
                }

                this.dispatcher.ReportTaskDone(this, continued, ex);//工人让任务分发器给点新任务
            }

            /// <summary>
            /// 让工人停止工作
            /// </summary>
            public void StopDo()
            {
                stopped = true;
                waitEvent.Set();//给出进度到100%，工作完成信号
            }
        }
    }
}
