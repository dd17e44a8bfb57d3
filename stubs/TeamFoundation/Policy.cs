// Stand-in for the Team Foundation client and server: the check-in policy types that a policy
// derives from or is handed by the check-in window (README.md).
using System;
using System.Windows.Forms;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public interface IPolicyEditArgs
    {
        bool IsNew { get; }
    }

    public interface IPendingCheckin
    {
        IPendingCheckinPendingChanges PendingChanges { get; }
    }

    public interface IPendingCheckinPendingChanges
    {
        PendingChange[] CheckedPendingChanges { get; }

        event EventHandler CheckedPendingChangesChanged;
    }

    public class PolicyFailure
    {
        public PolicyFailure(string message, PolicyBase policy)
        {
            Message = message;
            Policy = policy;
        }

        public string Message { get; private set; }

        public PolicyBase Policy { get; private set; }
    }

    /// <summary>
    /// A check-in policy. The server keeps it serialized; the check-in window initializes it with
    /// the pending check-in, evaluates it and disposes it.
    /// </summary>
    [Serializable]
    public abstract class PolicyBase : IDisposable
    {
        [NonSerialized]
        private IPendingCheckin _pendingCheckin;

        [field: NonSerialized]
        public event EventHandler<PolicyStateChangedEventArgs> PolicyStateChanged;

        public abstract string Type { get; }

        public abstract string TypeDescription { get; }

        public abstract string Description { get; }

        public abstract bool CanEdit { get; }

        public virtual string InstallationInstructions
        {
            get { return string.Empty; }
        }

        protected IPendingCheckin PendingCheckin
        {
            get { return _pendingCheckin; }
        }

        public abstract bool Edit(IPolicyEditArgs policyEditArgs);

        public abstract PolicyFailure[] Evaluate();

        public virtual void Initialize(IPendingCheckin pendingCheckin)
        {
            _pendingCheckin = pendingCheckin;
        }

        public virtual void Dispose()
        {
            _pendingCheckin = null;
        }

        /// <summary>
        /// A double click on a failure shows its message.
        /// </summary>
        public virtual void Activate(PolicyFailure failure)
        {
            MessageBox.Show(failure.Message, Type);
        }

        protected virtual void OnPolicyStateChanged(PolicyFailure[] failures)
        {
            if (PolicyStateChanged != null)
            {
                PolicyStateChanged(this, new PolicyStateChangedEventArgs(failures));
            }
        }
    }

    public class PolicyStateChangedEventArgs : EventArgs
    {
        public PolicyStateChangedEventArgs(PolicyFailure[] failures)
        {
            Failures = failures;
        }

        public PolicyFailure[] Failures { get; private set; }
    }
}
