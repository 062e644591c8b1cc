using System;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Process tree data structure, and process notification support
    /// </summary>
    internal class SemsProcessTree : ISemsProcessTree
    {
        /// <summary>
        /// Represents a node in the process tree
        /// </summary>
        private class ProcessTreeNode
        {
            /// <summary>
            /// Delegates that providers of 'visitor processes' must implement
            /// </summary>
            /// <param name="childProcessNode">Child ProcessTreeNode being traversed through</param>
            public delegate void ChildNodeAction(ProcessTreeNode childProcessNode);

            /// <summary>
            /// Executable name of process represented by this node
            /// </summary>
            public string path;

            /// <summary>
            /// Parent process node, or null if this is the root node
            /// </summary>
            public ProcessTreeNode parent;

            /// <summary>
            /// Process id, or null if node represents a process that has died
            /// </summary>
            public uint? processId;

            /// <summary>
            /// RDP session id, or null if not known
            /// </summary>
            public uint? sessionId;

            /// <summary>
            /// Callback handlers for events from objects under this node
            /// </summary>
            public EventHandler<SemsNewChildProcessEventArgs> newChildEvent;

            /// <summary>
            /// Client cookie provided when registering for notifications
            /// </summary>
            public uint eventCookie;

            /// <summary>
            /// Is this node associated with a client that provided a cookie to
            /// receive events for this node and its children?
            /// </summary>
            public bool toBeNotified;

            /// <summary>
            /// Direct child nodes in the process tree
            /// </summary>
            public List<ProcessTreeNode> directChildren;

            /// <summary>
            /// Construct a ProcessTreeNode instance
            /// </summary>
            /// <param name="path">The process's file path</param>
            /// <param name="parent">The parent node</param>
            /// <param name="processId">The process identifier</param>
            public ProcessTreeNode(string path, ProcessTreeNode parent, uint processId)
            {
                this.path = path;
                this.parent = parent;
                this.processId = processId;

                // Stays null for a root node; for a child it is overwritten with the parent's
                // session just below.
                this.sessionId = null;

                if (parent != null)
                {
                    // A child inherits the notify flag at creation, so a subtree registered before
                    // this node existed still reports it; registration later re-marks existing
                    // descendants, dead links included.
                    this.toBeNotified = parent.toBeNotified;

                    // initialise the session with our parent's session -
                    // only the RDP Notification Process needs updating
                    this.sessionId = parent.sessionId;
                }

                // Each node owns its own child list; NowDead and the upward walks rely on it never
                // being null.
                this.directChildren = new List<ProcessTreeNode>();
            }

            /// <summary>
            /// Called when this node has died. If the node has no children the node
            /// and it's ascendents will be removed from the tree
            /// </summary>
            public void NowDead()
            {
                // A null id marks the node dead while it may still be kept as an ancestor link for
                // live descendants.
                processId = null;

                // A dead node with children stays attached so GetTreePaths and notification walks
                // from its descendants still pass through it.
                if (HasChildren == false)
                {
                    ProcessTreeNode thisNode = this;
                    ProcessTreeNode parent = this.parent;
                    // Prunes upward through dead ancestors, e.g. dead A -> dead B -> this: this is
                    // removed from B, B from A, and so on until a live ancestor, an ancestor with
                    // other children, or the root.
                    while (parent != null)
                    {
                        // This only detaches from the tree; removal from the id dictionary is done
                        // by ProcessDied.
                        parent.directChildren.Remove(thisNode);

                        // if parent is alive, or still has children, then do not
                        // go further up the tree
                        if (parent.processId.HasValue == true || parent.HasChildren)
                        {
                            // A live ancestor keeps its place even with no remaining children.
                            break;
                        }

                        thisNode = parent; // move up that tree...
                        parent = thisNode.parent;
                    }
                }
            }

            /// <summary>
            /// Visit all children of this node, performing the delegate action for each node
            /// </summary>
            /// <param name="action">Action to perform on each visited node</param>
            public void VisitAllChildren(ChildNodeAction action)
            {
                // Depth-first with an explicit stack, so deep trees do not use up the call stack;
                // order of visits is not parent-before-sibling and callers must not depend on it.
                Stack<ProcessTreeNode> stack = new Stack<ProcessTreeNode>();

                stack.Push(this);

                while (stack.Count > 0)
                {
                    // get next node from queue and visit it
                    ProcessTreeNode childToVisit = stack.Pop();
                    // The start node itself is visited first; callers that want only descendants
                    // must skip it.
                    action(childToVisit);

                    // add all the children of this node to the queue
                    if (childToVisit.directChildren.Count > 0)
                    {
                        foreach (ProcessTreeNode childChild in childToVisit.directChildren)
                        {
                            // add node to stack for later processing
                            stack.Push(childChild);
                        }
                    }
                }
            }

            /// <summary>
            /// Does this node have children?
            /// </summary>
            public bool HasChildren
            {
                get
                {
                    return this.directChildren.Count > 0;
                }
            }

            /// <summary>
            /// Produces a string name for this node
            /// </summary>
            /// <returns>node instance name</returns>
            public override string ToString()
            {
                return string.Format("(process {0} - '{1}')", processId, path);
            }
        }

        /// <summary>
        /// Constant executable name portion that contains
        /// userinit.exe. This is the default entry point for
        /// a new RDP desktop
        /// </summary>
        const string userInitExecutablePathPortion = "\\system32\\userinit.exe";

        /// <summary>
        /// Constant executable name portion that contains
        /// explorer.exe. This is the default shell process
        /// </summary>
        const string explorerExecutablePathPortion = "\\explorer.exe";

        /// <summary>
        /// For the REmote Registration handling, how long 
        /// should we wait (in mS) before considering requests to 
        /// be expired
        /// </summary>
        private const int defaultFutureRegistrationTimeoutMs = 10000;

        /// <summary>
        /// A mapping of process ids to ProcessTreeNode instances
        /// </summary>
        private Dictionary<uint, ProcessTreeNode> processes;

        /// <summary>
        /// A mapping of client cookies to ProcessTreeNode instances representing
        /// the root of the launch subtree that the client subscribed to events for
        /// </summary>
        private Dictionary<uint, ProcessTreeNode> launchSubtrees;

        /// <summary>
        /// Event handler called when an explorer process is launched
        /// </summary>
        private EventHandler<SemsExplorerLaunchEventArgs> explorerLaunchEvent;

        /// <summary>
        /// The tracing service
        /// </summary>
        private Obrotro.Euem.Sems.Library.Tracing.ISemsTrace trace;

        /// <summary>
        /// Processes (client registrations for notifications) that
        /// do not have a valid process id (or parent process) to attach to.
        /// Never registered empties are discarded after a timeout
        /// </summary>
        private Dictionary<uint, FutureRegistration> futureRegistrations;

        /// <summary>
        /// How many milliseconds before expiring remote registrations should
        /// we wait
        /// </summary>
        private int futureRegistrationTimeoutMs;
        
        /// <summary>
        /// Structure to hold remote registration details
        /// </summary>
        private struct FutureRegistration
        {
            /// <summary>
            /// When was this registration received
            /// </summary>
            public DateTime requestTime;

            /// <summary>
            /// Client cookie for this entry
            /// </summary>
            public uint cookie;

            /// <summary>
            /// Event handler to call for events associated with this 
            /// cookie
            /// </summary>
            public EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler;

            /// <summary>
            /// Construct a FutureRegistration instance
            /// </summary>
            /// <param name="cookie">Event cookie</param>
            /// <param name="newChildEventHandler">Event handler to be called</param>
            public FutureRegistration(uint cookie, EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler)
            {
                // Local time is used here and in AddProcess for the age check, so both sides of
                // the comparison share the same clock.
                this.requestTime = DateTime.Now;
                this.cookie = cookie;
                this.newChildEventHandler = newChildEventHandler;
            }
        }

        /// <summary>
        /// Construct a SemsProcessTree instance
        /// </summary>
        /// <param name="factory">Factory to use for constructing resources</param>
        public SemsProcessTree(ISemsObjectFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            this.trace = factory.CreateISemsTrace();

            this.processes = new Dictionary<uint, ProcessTreeNode>();
            this.launchSubtrees = new Dictionary<uint, ProcessTreeNode>();

            this.futureRegistrations = new Dictionary<uint, FutureRegistration>();
            // Ten seconds unless changed through FutureRegistrationTimeoutMs.
            this.futureRegistrationTimeoutMs = defaultFutureRegistrationTimeoutMs;
        }

        /// <summary>
        /// Add a new child process to the tree
        /// </summary>
        /// <param name="processId">Id of the process being added</param>
        /// <param name="parentProcessId">Parent process id</param>
        /// <param name="processExecPath">Path of the executable created the process</param>
        /// <remarks>if parent process is not recorded as dead, or has launched a new 
        /// child process event has been triggered
        /// 
        /// If the process has been registered for, the events will be processed after
        /// this method has added the new process to the tree, and appropriate event handlers
        /// will be called
        /// </remarks>
        public void AddProcess(uint processId, uint parentProcessId, string processExecPath)
        {
            if (processExecPath == null)
            {
                throw new ArgumentNullException("processExecPath");
            }

            if (processId == parentProcessId)
            {
                throw new ArgumentException("A process cannot be its own parent", "processId");
            }

            // Captured once so every pending registration is aged against the same instant.
            DateTime processStartTime = DateTime.Now;

            // clean up and older registrations that have expired
            List<uint> expiredKeys = new List<uint>();
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            foreach (KeyValuePair<uint, FutureRegistration> fr in this.futureRegistrations)
            {
                TimeSpan futureAge = processStartTime.Subtract(fr.Value.requestTime);
                // E.g. a registration made 10001 ms ago with the default 10000 ms timeout is
                // dropped; exactly 10000 ms is kept.
                if (futureAge.TotalMilliseconds > futureRegistrationTimeoutMs)
                {
                    expiredKeys.Add(fr.Key);
                }
            }

            foreach (uint expired in expiredKeys)
            {
                this.futureRegistrations.Remove(expired);
            }

            // find the parent node, if it exists 
            ProcessTreeNode parentNode = null;

            // An unknown parent is allowed; the new node then becomes a root with no session and
            // no notification.
            if (this.processes.ContainsKey(parentProcessId))
            {
                parentNode = this.processes[parentProcessId];
            }

            ProcessTreeNode newChild = new ProcessTreeNode(processExecPath, parentNode, processId);

            // always add the process for REmote Registrations, and for the tree
            trace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent.ProcessNotification, Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric.MetricAgnostic, "Adding process {0} to the process tree. Parent {1}", newChild, parentNode);

            // Throws if the id is still present, so a reused id must first be removed through
            // ProcessDied.
            this.processes.Add(processId, newChild);

            {
                if (parentNode != null)
                {
                    parentNode.directChildren.Add(newChild);

                    // clients are interested in all children of this process - check the event notification range

                    if (parentNode.toBeNotified == true)
                    {
                        // we need to notify clients about the event
                        // we do this by walking up the tree, and calling any events shown in each node
                        // we walk the tree until we reach a node that does not have a toBeNotified flag 
                        // or the root node has been reached

                        trace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent.ProcessNotification, Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric.MetricAgnostic, "Notifying parents listeners");
                        // Walks up while nodes carry the flag, so every registered ancestor in a
                        // nested subtree gets its own event with its own cookie.
                        for (ProcessTreeNode notifyingInstance = parentNode; notifyingInstance != null && notifyingInstance.toBeNotified == true; notifyingInstance = notifyingInstance.parent)
                        {
                            if (notifyingInstance.newChildEvent != null)
                            {
                                trace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent.ProcessNotification, 
                                    Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric.MetricAgnostic,
                                    "Notifying listener on node {0}", notifyingInstance);

                                notifyingInstance.newChildEvent(this, new SemsNewChildProcessEventArgs(notifyingInstance.eventCookie, processId));
                            }
                        }
                    }

                    // if this event occured within a session launch subtree (e.g. desktop 
                    // launched)...
                    if ((explorerLaunchEvent != null) && (newChild.sessionId.HasValue) &&
                        (processExecPath.EndsWith(explorerExecutablePathPortion, StringComparison.CurrentCultureIgnoreCase) &&
                        (parentNode.path.EndsWith(userInitExecutablePathPortion, StringComparison.CurrentCultureIgnoreCase))))
                    {
                        // Raised only for an explorer started directly by userinit in a node with
                        // a known session, which marks a new desktop shell.
                        SemsExplorerLaunchEventArgs explorerFoundEvent = new SemsExplorerLaunchEventArgs(newChild.sessionId.Value, processId);

                        // populate event with process data
                        explorerLaunchEvent(this, explorerFoundEvent);
                    }
                }
                {
                    // add a future registration for the future
                    if (this.futureRegistrations.ContainsKey(processId))
                    {
                        // unfortunately this is necessary, as we can't iterate through this.futureRegistrations
                        // and have some other methods that we call modify that dicationary using RegisterForNewChildProcessNotification
                        FutureRegistration fr = this.futureRegistrations[processId];

                        // Removed before registering so the pending entry cannot be replayed and
                        // the dictionary is not changed by the call while read.
                        this.futureRegistrations.Remove(processId);

                        // The node now exists, so this registers directly and also marks its
                        // descendants, of which a brand-new process has none.
                        this.RegisterForNewChildProcessNotification(fr.cookie, processId, fr.newChildEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Mark a process as dead. This process may not be removed
        /// from the tree for a while, depending on dependant nodes
        /// (i.e. processes it created)
        /// </summary>
        /// <param name="processId">The process that died</param>
        public void ProcessDied(uint processId)
        {
            trace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent.ProcessNotification, Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric.MetricAgnostic, "Process {0} died, removing from process tree", processId);

            // Unknown ids are ignored, so a repeated death notice is harmless.
            if (this.processes.ContainsKey(processId))
            {
                // mark this item as dead - it might not be removed from the tree 
                // as it might have children
                this.processes[processId].NowDead();

                // Dropped from the lookup even when the node stays in the tree, so a later process
                // with the same id can be added.
                this.processes.Remove(processId);
            }
        }

        /// <summary>
        /// Get the process path for the given process id
        /// </summary>
        /// <param name="processId">The process id</param>
        /// <returns>execution path based on the original create process path
        /// etc.</returns>
        public string GetProcessPath(uint processId)
        {
            string path = null;
            if (this.processes.ContainsKey(processId))
            {
                path = this.processes[processId].path;
            }
            return path;
        }

        /// <summary>
        /// Get a list of paths for this process and its parents 
        /// </summary>
        /// <param name="processId">The process for which we are getting its tree path</param>
        /// <returns>impersonated process path for the given process id
        /// etc.</returns>
        public IList<string> GetTreePaths(uint processId)
        {
            List<string> paths = new List<string>();
            if (this.processes.ContainsKey(processId))
            {
                // Order runs from the process up to the root, including dead ancestors still kept
                // in the tree.
                for (ProcessTreeNode p = this.processes[processId]; p != null; p = p.parent)
                {
                    paths.Add(p.path);
                }
            }
            return paths;
        }

        /// <summary>
        /// Implementation of ISemsProcessTree.RegisterForNewChildProcessNotification
        /// - see interface for more details
        /// </summary>
        /// <param name="cookie">Client cookie</param>
        /// <param name="processId">Id of process to register from</param>
        /// <param name="newChildEventHandler">Delegate to call for any child process events</param>
        /// <remarks>This method also ensures that all children attached for the process id
        /// are excluded from process events from destroyed processes. This allows the 
        /// SEMS library client to clean up shared data associated with the new child</remarks>
        public void RegisterForNewChildProcessNotification(uint cookie, uint processId, EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler)
        {
            if (newChildEventHandler == null)
            {
                throw new ArgumentNullException("newChildEventHandler");
            }

            // A cookie maps to one subtree only; a pending cookie is not checked here because it
            // is not yet in launchSubtrees.
            if (this.launchSubtrees.ContainsKey(cookie))
            {
                throw new ArgumentException("Cookie already in use", "cookie");
            }

            if (this.processes.ContainsKey(processId) == true)
            {
                // get the node for the given process id and save it in this.launchSubtree,
                ProcessTreeNode currentProcessNode = this.processes[processId];

                // register the event - any new events are to be added to this node,
                // which provides a target for explorer events, and launch subtree report events
                currentProcessNode.newChildEvent += newChildEventHandler;
                // One cookie per node: a second registration on the same node replaces the cookie
                // used in events for both handlers.
                currentProcessNode.eventCookie = cookie;

                this.launchSubtrees.Add(cookie, currentProcessNode);

                // make all child nodes as needing notification...
                trace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent.ProcessNotification, Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric.MetricAgnostic, "marking children of {0} as notifiers", currentProcessNode);

                // visit all children (immediately) of this node - this catches events from processes
                // in queues that are delayed from being processed

                currentProcessNode.VisitAllChildren(
                    delegate(ProcessTreeNode childNode)
                    {
                        // Dead nodes are marked as well, so walks from their descendants pass
                        // through a dead link up to the registering root.
                        // The registering root is marked too, which lets AddProcess start its
                        // walk from it.
                        childNode.toBeNotified = true;

                        if (childNode.processId.HasValue == true) // don't want to call back for dead ones
                        {
                            if (childNode != currentProcessNode) // don't want to call back for registering root
                            {
                                // Live descendants that already exist are reported at once as if
                                // just created.
                                newChildEventHandler(this, new SemsNewChildProcessEventArgs(cookie, childNode.processId.Value));
                            }
                        }
                    }
                );
            }
            else
            {            
                // attach this request as a future registration
                this.futureRegistrations[processId] = new FutureRegistration(cookie, newChildEventHandler);
            }
        }

        /// <summary>
        /// Implementation of ISemsProcessTree.DeregisterForAllNewChildProcessNotification
        /// - see interface for more details
        /// </summary>
        /// <param name="cookie">Client cookie</param>
        public void DeregisterForAllNewChildProcessNotification(uint cookie)
        {
            if (this.launchSubtrees.ContainsKey(cookie))
            {
                // get the node that represents this launch tree
                ProcessTreeNode currentProcessNode = this.launchSubtrees[cookie];

                // remove registration from launchSubtrees
                this.launchSubtrees.Remove(cookie);

                // visit all children (immediately) of this node - a process is no longer being notified
                currentProcessNode.VisitAllChildren(
                    delegate(ProcessTreeNode childNode)
                    {
                        // Clears handlers on every node below, including those of other nested
                        // registrations, whose launchSubtrees entries stay behind.
                        childNode.newChildEvent = null;
                        childNode.toBeNotified = false;
                    }
                );
            }
        }

        /// <summary>
        /// Set the session id for a given process and unnotified ancestor processes
        /// </summary>
        /// <param name="processId">Process id of the creator of the new session</param>
        /// <param name="sessionId">Session id of the new session</param>
        public void SetProcessSession(uint processId, uint sessionId)
        {
            if (!this.processes.ContainsKey(processId))
                return;

            // set the session for this and all unnotified ancestors
            ProcessTreeNode node = this.processes[processId];
            // The given node always gets the session, even when it has no userinit ancestor; then
            // the climb reaches the root.
            do
            {
                node.sessionId = sessionId;

                // we don't want to assign a session to processes
                // higher up the tree
                if (node.path.EndsWith(userInitExecutablePathPortion, 
                    StringComparison.CurrentCultureIgnoreCase) == true)
                {
                    // Stops at userinit so processes that launched the session are not tagged with
                    // it.
                    break;
                }

                node = node.parent;
            }
            while (node != null);
        }

        /// <summary>
        /// Get the session id associated with the given process, possibly from
        /// an ancestor process
        /// </summary>
        /// <param name="processId">Process Id to get the session for</param>
        /// <returns>Session id, if known, null if unknown</returns>
        internal uint? GetProcessSession(uint processId)
        {
            // Throws KeyNotFoundException for an unknown id; the value comes from the node, copied
            // from the parent at creation or set by SetProcessSession.
            return this.processes[processId].sessionId;
        }

        /// <summary>
        /// Store an explorer launch event handler, to be called when an explorer launch
        /// occurs
        /// </summary>
        /// <param name="explorerLaunchEventHandler"></param>
        public void RegisterForExplorerNotification(EventHandler<SemsExplorerLaunchEventArgs> explorerLaunchEventHandler)
        {
            if (explorerLaunchEventHandler == null)
            {
                throw new ArgumentNullException("explorerLaunchEventHandler");
            }

            this.explorerLaunchEvent += explorerLaunchEventHandler;
        }

        /// <summary>
        /// Get the string for a process
        /// </summary>
        /// <param name="processId">The name of the process to request</param>
        /// <returns>formatted textual name of the given process</returns>
        internal string GetStringForProcess(uint processId)
        {
            // Throws KeyNotFoundException for an unknown or already-died id.
            return this.processes[processId].ToString();
        }

        /// <summary>
        /// How long should remote registrations be allowed to persist, before
        /// timing out
        /// </summary>
        internal int FutureRegistrationTimeoutMs
        {
            set
            {
                this.futureRegistrationTimeoutMs = value;
            }
        }
    }
}
