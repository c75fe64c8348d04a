// Stands in for the host program that loads the plug-in (see README): disposal, scheduling and the
// command surface, only the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Design;

namespace NationalInstruments.Core
{
    /// <summary>
    /// Base of objects that free unmanaged resources; Dispose runs DisposeUnmanagedResources once.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                DisposeUnmanagedResources();
            }
        }

        protected virtual void DisposeUnmanagedResources()
        {
        }
    }

    public enum ActivityResourceAffinities
    {
        None
    }

    public enum AsyncTaskPriorityToken
    {
        WorkerNormal
    }

    public enum AsyncTaskPriority
    {
        Low
    }

    /// <summary>
    /// A piece of background work: the action runs when the condition holds at its turn.
    /// </summary>
    public class BasicActivity
    {
        public BasicActivity(ActivityResourceAffinities affinities, AsyncTaskPriorityToken priority, string name, Func<bool> canRun, Action work)
        {
            CanRun = canRun;
            Work = work;
        }

        public Func<bool> CanRun { get; }

        public Action Work { get; }
    }

    public interface IScheduledActivityManager
    {
        Task RunActivityAsync(BasicActivity activity);
    }

    /// <summary>
    /// Runs each activity on the thread pool.
    /// </summary>
    [Export(typeof(IScheduledActivityManager))]
    public class ScheduledActivityManager : IScheduledActivityManager
    {
        public Task RunActivityAsync(BasicActivity activity)
        {
            return Task.Run(() =>
            {
                if (activity.CanRun())
                {
                    activity.Work();
                }
            });
        }
    }

    public static class ActivityHelpers
    {
        /// <summary>
        /// Awaiting the result resumes the caller in an activity of the given manager, off the
        /// calling thread.
        /// </summary>
        public static BackgroundContinuation ContinueOnBackground(IScheduledActivityManager manager, AsyncTaskPriority priority, string name)
        {
            return new BackgroundContinuation(manager, name);
        }
    }

    public class BackgroundContinuation : INotifyCompletion
    {
        private readonly IScheduledActivityManager _manager;
        private readonly string _name;

        public BackgroundContinuation(IScheduledActivityManager manager, string name)
        {
            _manager = manager;
            _name = name;
        }

        public bool IsCompleted => false;

        public BackgroundContinuation GetAwaiter() => this;

        public void GetResult()
        {
        }

        public void OnCompleted(Action continuation)
        {
            _manager.RunActivityAsync(new BasicActivity(ActivityResourceAffinities.None, AsyncTaskPriorityToken.WorkerNormal, _name, () => true, continuation));
        }
    }

    public static class AsyncHelpers
    {
        public static void SynchronouslyWait(Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// A command that the editor shows and runs for the selected view models.
    /// </summary>
    public interface ICommandEx
    {
        string UniqueId { get; }

        string LabelTitle { get; }

        string UIType { get; }

        bool CanExecute(ICommandParameter parameter, IEnumerable<IViewModel> selection);

        void Execute(ICommandParameter parameter, IEnumerable<IViewModel> selection);
    }

    /// <summary>
    /// The state of a command's control as the editor shows it.
    /// </summary>
    public interface ICommandParameter
    {
        bool Visible { get; set; }

        object AssociatedVisual { get; }
    }

    public interface ICommandPresentationContext
    {
        IEnumerable<IViewModel> Selection { get; }

        IDisposable AddConfigurationPaneContent();

        IDisposable AddGroup(ICommandEx group);

        void Add(ICommandEx command);
    }

    /// <summary>
    /// Collects the groups and commands that command content adds to the configuration pane.
    /// </summary>
    public class CommandPresentationContext : ICommandPresentationContext
    {
        private bool _inConfigurationPane;
        private IList<ICommandEx> _group;

        public CommandPresentationContext(IEnumerable<IViewModel> selection)
        {
            Selection = selection;
        }

        public IEnumerable<IViewModel> Selection { get; }

        /// <summary>
        /// Each group of the configuration pane with its commands, in the order they were added.
        /// </summary>
        public IList<KeyValuePair<ICommandEx, IList<ICommandEx>>> ConfigurationPaneGroups { get; } = new List<KeyValuePair<ICommandEx, IList<ICommandEx>>>();

        public IDisposable AddConfigurationPaneContent()
        {
            _inConfigurationPane = true;
            return new Scope(() => _inConfigurationPane = false);
        }

        public IDisposable AddGroup(ICommandEx group)
        {
            _group = new List<ICommandEx>();
            if (_inConfigurationPane)
            {
                ConfigurationPaneGroups.Add(new KeyValuePair<ICommandEx, IList<ICommandEx>>(group, _group));
            }
            return new Scope(() => _group = null);
        }

        public void Add(ICommandEx command)
        {
            _group.Add(command);
        }

        private class Scope : IDisposable
        {
            private readonly Action _end;

            public Scope(Action end)
            {
                _end = end;
            }

            public void Dispose()
            {
                _end();
            }
        }
    }

    /// <summary>
    /// Exported by plug-ins that add commands for elements and selections.
    /// </summary>
    public interface IPushCommandContent
    {
        void CreateCommandContentForElement(ICommandPresentationContext context);

        void CreateCommandContentForSelection(ICommandPresentationContext context);
    }
}
