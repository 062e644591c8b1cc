/*
 * Bridges a COM event source to .NET delegates by subscribing one sink helper object per handler
 * through a connection point. Each add_ method takes the instance lock, looks up the connection
 * point on the first subscription, creates an ICMPEvents_SinkHelper, advises it and records the
 * cookie and the handler in the matching delegate field. Each remove_ method searches the helper
 * list for the first helper whose field for that event equals the handler, unadvises it by cookie
 * and, when it was the only helper left, releases the connection point. The connection point and
 * the helper list are set together by Init and cleared together, so a later add starts over with a
 * fresh lookup.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Collections;

namespace ElnoRa {
	internal sealed partial class ICMPEvents_EventProvider : ICMPEvents_Event, IDisposable {
		/// <summary>
		/// Cast from the object passed to the constructor; Init queries it for the connection point
		/// each time the subscription set goes from empty to non-empty.
		/// </summary>
		private IConnectionPointContainer m_ConnectionPointContainer;
		/// <summary>
		/// Holds one helper per live subscription in the order they were added; it is null before
		/// the first add and again after the last helper is removed.
		/// </summary>
		private ArrayList m_aEventSinkHelpers;
		/// <summary>
		/// Null means there are no subscriptions; every add_ method checks this field to decide
		/// whether Init must run first.
		/// </summary>
		private IConnectionPoint m_ConnectionPoint;


		/// <summary>
		/// Looks up the connection point for the event interface and starts a new, empty helper
		/// list; callers run it under the instance lock and only while m_ConnectionPoint is null.
		/// </summary>
		private void Init() {
			IConnectionPoint tmp = null;
			// Interface identifier passed to FindConnectionPoint; it must match the source
			// interface the container exposes, or no connection point is returned.
			Guid tmp2 = new Guid(new byte[] { 169, 152, 103, 228, 19, 6, 151, 65, 160, 17, 181, 98, 78, 230, 129, 254 });
			// A failing HRESULT from this call surfaces as an exception, in which case neither
			// field below is assigned and the caller's finally block still releases the lock.
			m_ConnectionPointContainer.FindConnectionPoint(ref tmp2, out tmp);
			m_ConnectionPoint = tmp;
			// Replacing the list here is safe because Init runs only when the connection point is
			// null, and the remove path nulls both fields at the same moment.
			m_aEventSinkHelpers = new ArrayList();
		}

		/// <summary>
		/// Each call makes its own COM subscription, so adding the same handler twice gives two
		/// helpers, two cookies and two callbacks per event.
		/// </summary>
		public void add_SessionStateChanged(ICMPEvents_SessionStateChangedEventHandler handler) {
			// Locks on the instance, so adds and removes for every event kind are serialized
			// against each other and against lazy initialization.
			Monitor.Enter(this);
			try {
				// The first subscription, or the first one after the last removal, triggers the
				// connection point lookup.
				if (m_ConnectionPoint == null) {
					Init();
				}
				// The new helper's other delegate fields stay null, so it answers only to this
				// event kind and is never matched by a different remove_ method.
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				// If Advise throws, the helper never reaches the list, so the list keeps exactly
				// one entry per successful advise.
				m_ConnectionPoint.Advise(tmp, out tmp2);
				// The cookie is the only key Unadvise accepts later, so it is stored on the helper
				// that owns the subscription.
				tmp.m_dwCookie = tmp2;
				tmp.m_SessionStateChangedDelegate = handler;
				// Adding last keeps the list from holding a helper whose advise failed.
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Cancels at most one subscription per call, the earliest one added with an equal handler;
		/// a handler that was never added, or a call made after everything was released, leaves all
		/// state unchanged.
		/// </summary>
		public void remove_SessionStateChanged(ICMPEvents_SessionStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				// A null list means nothing is subscribed, so the method returns without touching
				// the connection point.
				if (m_aEventSinkHelpers != null) {
					// The count is read before the loop and is also used below to tell whether the
					// helper being removed is the last one.
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						// Delegate equality compares target and method; a null handler never
						// matches, because a stored null field is skipped and a stored delegate is
						// not equal to null.
						if (tmp2.m_SessionStateChangedDelegate != null && tmp2.m_SessionStateChangedDelegate.Equals(handler)) {
							// Removal shifts later entries down, so the loop must stop after this
							// match rather than continue with the old count.
							m_aEventSinkHelpers.RemoveAt(i);
							// Tells the COM source to stop calling this helper; the helper has
							// already left the list even if this call throws.
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							// True when the list held only this helper before removal. For
							// example, with two handlers added, the first removal sees 2 and keeps
							// the connection point, and the second sees 1 and releases it.
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								// Clearing both fields together restores the starting state, so
								// the next add_ call runs Init again.
								m_aEventSinkHelpers = null;
							}
							// Stops after the first match, so a handler added twice needs two
							// remove_ calls.
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Subscribes in the same way as add_SessionStateChanged, storing the handler in the
		/// channel-state field of a new helper.
		/// </summary>
		public void add_ChannelStateChanged(ICMPEvents_ChannelStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				// Lazy lookup shared with every other add_ method; whichever event is subscribed
				// first pays for it.
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_ChannelStateChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Matches only helpers created by add_ChannelStateChanged, since only they have this
		/// delegate field set.
		/// </summary>
		public void remove_ChannelStateChanged(ICMPEvents_ChannelStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_ChannelStateChangedDelegate != null && tmp2.m_ChannelStateChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							// The count checked here covers helpers of every event kind, so the
							// connection point stays alive while any other subscription remains.
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Registers one orientation handler as a separate COM subscription with its own cookie.
		/// </summary>
		public void add_OrientationChanged(ICMPEvents_OrientationChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				// The cookie is written to the helper only after Advise returns successfully.
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_OrientationChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Mirrors remove_SessionStateChanged, comparing against the orientation delegate field.
		/// </summary>
		public void remove_OrientationChanged(ICMPEvents_OrientationChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_OrientationChangedDelegate != null && tmp2.m_OrientationChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							// Releasing the runtime callable wrapper here is what lets the COM
							// connection point be freed once nothing listens.
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Adds a picture-taken subscription; the same handler passed to other add_ methods creates
		/// independent helpers.
		/// </summary>
		public void add_PictureTaken(ICMPEvents_PictureTakenEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				// This field being non-null is what later identifies the helper to
				// remove_PictureTaken.
				tmp.m_PictureTakenDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Removes one picture-taken subscription; it does nothing if that handler is not found.
		/// </summary>
		public void remove_PictureTaken(ICMPEvents_PictureTakenEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_PictureTakenDelegate != null && tmp2.m_PictureTakenDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Subscribes an SMS-started handler through a new helper advised on the shared connection
		/// point.
		/// </summary>
		public void add_SMSStarted(ICMPEvents_SMSStartedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_SMSStartedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Searches the whole list, not just SMS helpers, but only helpers with this delegate field
		/// set can match.
		/// </summary>
		public void remove_SMSStarted(ICMPEvents_SMSStartedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_SMSStartedDelegate != null && tmp2.m_SMSStartedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							// The connection point is released only here and in the other remove_
							// methods, never from an add_ path.
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// The lock is released in the finally block even if Init or Advise throws.
		/// </summary>
		public void add_ButtonPressed(ICMPEvents_ButtonPressedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_ButtonPressedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Unadvise uses the cookie recorded when this specific helper was advised.
		/// </summary>
		public void remove_ButtonPressed(ICMPEvents_ButtonPressedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_ButtonPressedDelegate != null && tmp2.m_ButtonPressedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Wraps a display-settings handler in its own helper; no helper is shared between
		/// handlers.
		/// </summary>
		public void add_DisplaySettingsChanged(ICMPEvents_DisplaySettingsChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_DisplaySettingsChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Removes the first display-settings helper whose delegate equals the handler.
		/// </summary>
		public void remove_DisplaySettingsChanged(ICMPEvents_DisplaySettingsChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_DisplaySettingsChangedDelegate != null && tmp2.m_DisplaySettingsChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Adds a scroll-mode subscription; after the last removal this triggers a fresh connection
		/// point lookup.
		/// </summary>
		public void add_ScrollModeChanged(ICMPEvents_ScrollModeChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_ScrollModeChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// A stale count is never reused after a match, because the loop breaks right after
		/// RemoveAt.
		/// </summary>
		public void remove_ScrollModeChanged(ICMPEvents_ScrollModeChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_ScrollModeChangedDelegate != null && tmp2.m_ScrollModeChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Keyboard-state subscriptions follow the same one-helper-per-handler rule as the other
		/// events.
		/// </summary>
		public void add_KeyboardStateChanged(ICMPEvents_KeyboardStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_KeyboardStateChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// With three helpers of mixed kinds, removing a keyboard one leaves two and keeps the
		/// connection point.
		/// </summary>
		public void remove_KeyboardStateChanged(ICMPEvents_KeyboardStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_KeyboardStateChangedDelegate != null && tmp2.m_KeyboardStateChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Registers a viewport-origin handler; its cookie is kept on the helper for the matching
		/// removal.
		/// </summary>
		public void add_ViewportOriginChanged(ICMPEvents_ViewportOriginChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_ViewportOriginChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// When no helper matches, the loop finishes with both fields unchanged.
		/// </summary>
		public void remove_ViewportOriginChanged(ICMPEvents_ViewportOriginChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_ViewportOriginChangedDelegate != null && tmp2.m_ViewportOriginChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Adds a button-target subscription through the shared, lazily found connection point.
		/// </summary>
		public void add_ButtonTargetChanged(ICMPEvents_ButtonTargetChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_ButtonTargetChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Removes one button-target subscription and releases COM resources if it was the final
		/// helper of any kind.
		/// </summary>
		public void remove_ButtonTargetChanged(ICMPEvents_ButtonTargetChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_ButtonTargetChangedDelegate != null && tmp2.m_ButtonTargetChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Each successful call grows the helper list by exactly one.
		/// </summary>
		public void add_ControlStateChanged(ICMPEvents_ControlStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_ControlStateChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Only the first equal control-state handler is removed, so registrations are undone in
		/// the order they were added.
		/// </summary>
		public void remove_ControlStateChanged(ICMPEvents_ControlStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_ControlStateChangedDelegate != null && tmp2.m_ControlStateChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Subscribes a phone-call handler; the helper is added to the list only after advising
		/// succeeds.
		/// </summary>
		public void add_PhoneCallStarted(ICMPEvents_PhoneCallStartedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_PhoneCallStartedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// After the list is set to null by any removal, later calls skip straight to releasing the
		/// lock.
		/// </summary>
		public void remove_PhoneCallStarted(ICMPEvents_PhoneCallStartedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_PhoneCallStartedDelegate != null && tmp2.m_PhoneCallStartedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Adds a user-notification subscription under the instance lock.
		/// </summary>
		public void add_UserNotified(ICMPEvents_UserNotifiedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_UserNotifiedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Removes a user-notification subscription by delegate equality and its stored cookie.
		/// </summary>
		public void remove_UserNotified(ICMPEvents_UserNotifiedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_UserNotifiedDelegate != null && tmp2.m_UserNotifiedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Creates and advises a helper dedicated to the picture-removed event.
		/// </summary>
		public void add_CameraPictureRemoved(ICMPEvents_CameraPictureRemovedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_CameraPictureRemovedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Removes one picture-removed subscription; a duplicate registration of the same handler
		/// stays active.
		/// </summary>
		public void remove_CameraPictureRemoved(ICMPEvents_CameraPictureRemovedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_CameraPictureRemovedDelegate != null && tmp2.m_CameraPictureRemovedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Event-filter subscriptions share the single connection point with every other event
		/// kind.
		/// </summary>
		public void add_EventFilterChanged(ICMPEvents_EventFilterChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_EventFilterChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Checks the event-filter field only, so handlers registered for other events are ignored.
		/// </summary>
		public void remove_EventFilterChanged(ICMPEvents_EventFilterChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_EventFilterChangedDelegate != null && tmp2.m_EventFilterChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Adds a picker control-state subscription; it will re-run Init if everything was released
		/// earlier.
		/// </summary>
		public void add_PickerControlStateChanged(ICMPEvents_PickerControlStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_PickerControlStateChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// The last-helper test uses the count taken before removal, so a value of 1 means the list
		/// becomes empty.
		/// </summary>
		public void remove_PickerControlStateChanged(ICMPEvents_PickerControlStateChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_PickerControlStateChangedDelegate != null && tmp2.m_PickerControlStateChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Wraps the viewport handler in a new helper and records its cookie.
		/// </summary>
		public void add_ViewportChanged(ICMPEvents_ViewportChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_ConnectionPoint == null) {
					Init();
				}
				ICMPEvents_SinkHelper tmp = new ICMPEvents_SinkHelper();
				int tmp2 = 0;
				m_ConnectionPoint.Advise(tmp, out tmp2);
				tmp.m_dwCookie = tmp2;
				tmp.m_ViewportChangedDelegate = handler;
				m_aEventSinkHelpers.Add(tmp);
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Removes one viewport subscription and, if none remain, resets the provider to its
		/// starting state.
		/// </summary>
		public void remove_ViewportChanged(ICMPEvents_ViewportChangedEventHandler handler) {
			Monitor.Enter(this);
			try {
				if (m_aEventSinkHelpers != null) {
					int tmp = m_aEventSinkHelpers.Count;
					for (int i = 0; i < tmp; i++) {
						ICMPEvents_SinkHelper tmp2 = (ICMPEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (tmp2.m_ViewportChangedDelegate != null && tmp2.m_ViewportChangedDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp2.m_dwCookie);
							if (tmp == 1) {
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							break;
						}
					}
				}
			} finally {
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Only stores the container; no COM call is made until the first add_ method runs. An
		/// object that does not implement IConnectionPointContainer fails the cast here.
		/// </summary>
		public ICMPEvents_EventProvider(object pContainer) {
			m_ConnectionPointContainer = (IConnectionPointContainer)pContainer;
		}

		/// <summary>
		/// Runs the class's Finalize method directly and then removes the object from the
		/// finalization queue, so that cleanup does not run a second time.
		/// </summary>
		public void Dispose()
		{
			Finalize();
			GC.SuppressFinalize(this);
		}
	}
}
