/*
 * Displays one short text message at a time at the centre of the screen and holds later messages
 * in a FIFO queue, each tagged with the sender that owns it. Show and ShowLatest add to the queue.
 * ShowNextIfIdle moves the head of the queue into the active fields when nothing is showing.
 * Render must be called every frame, because it is the only place that expires a message after
 * DISPLAY_DURATION and draws it. The owner of the active message is kept in
 * ActiveNotificationOwner, imported statically from Global. Hide and ShowLatest compare against
 * that owner to decide whether they may touch the visible message.
 */
using static MyFourthGame.Engine.Main.Core;
using MyFourthGame.Engine.Rendering;
using System.Diagnostics;
using static MyFourthGame.Engine.Main.Core.Global;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Shared transient popup notification system.
    ///
    /// Owners share the same display lane but queue independently:
    /// pending messages do not overwrite or remove each other. Any owner may
    /// request that its own pending messages be hidden/discarded; another
    /// owner's active transient message still completes so callers can retry
    /// and preserve their own ordering without visually cutting off an existing popup.
    /// </summary>
    public static class NotificationPopupSystem
    {
        private readonly struct QueuedNotification
        {
            public readonly NotificationOwner Owner;
            public readonly string Message;

            public QueuedNotification(NotificationOwner owner, string message)
            {
                Owner = owner;
                Message = message;
            }
        }

        /// <summary>
        /// Holds messages in arrival order. Show lets one non-zoom owner have several entries here.
        /// ReplaceQueuedNotification collapses an owner's entries into one.
        /// </summary>
        private static readonly Queue<QueuedNotification> PendingNotifications = new();

        /// <summary>
        /// Measured in seconds and compared with the elapsed Stopwatch time in Render.
        /// </summary>
        private const float DISPLAY_DURATION = 2.0f;

        private static string _activeText = "";
        private static long _startTimestamp;
        /// <summary>
        /// This flag alone decides whether a message is showing. _activeText and _startTimestamp
        /// mean something only while it is true.
        /// </summary>
        private static bool _isPopupActive;

        public static bool IsPopupActive => _isPopupActive;

        public static void Show(NotificationOwner owner, string message)
        {
            // Null, empty and whitespace-only messages are dropped without queuing anything.
            if (string.IsNullOrWhiteSpace(message))
                return;

            // Zoom is intentionally real-time and a newer zoom value supersedes
            // any zoom value still waiting behind the active window.
            if (owner == NotificationOwner.Zoom &&
                _isPopupActive &&
                ActiveNotificationOwner == NotificationOwner.Zoom)
            {
                _activeText = message;
                // Restarting the timer gives the newest zoom value a full two seconds on screen.
                _startTimestamp = Stopwatch.GetTimestamp();
                return;
            }

            if (owner == NotificationOwner.Zoom)
            {
                // Collapses any waiting zoom entries into this single message.
                ReplaceQueuedZoomNotification(message);
                ShowNextIfIdle();
                return;
            }

            // Other owners append even when the same text is already queued, so repeated calls
            // show repeatedly.
            PendingNotifications.Enqueue(new QueuedNotification(owner, message));
            ShowNextIfIdle();
        }

        /// <summary>
        /// Queue a notification that should represent the owner's latest value,
        /// dropping any older queued messages from that same owner. This is for
        /// notifications where showing intermediate values is noise, such as
        /// physically rapid zoom-level reports.
        /// </summary>
        public static void ShowLatest(NotificationOwner owner, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            // Applies to any owner the same in-place update that Show gives Zoom: new text and a
            // full fresh duration.
            if (_isPopupActive && ActiveNotificationOwner == owner)
            {
                _activeText = message;
                _startTimestamp = Stopwatch.GetTimestamp();
                int count = PendingNotifications.Count;
                for (int i = 0; i < count; i++)
                {
                    QueuedNotification notification = PendingNotifications.Dequeue();
                    if (notification.Owner != owner)
                        PendingNotifications.Enqueue(notification);
                }
                return;
            }

            ReplaceQueuedNotification(owner, message);
            ShowNextIfIdle();
        }

        public static void Render(IRenderer renderer, int canvasWidth, int canvasHeight, float deltaTime)
        {
            // Promotes a waiting message first, so a message queued since the last frame appears
            // now.
            ShowNextIfIdle();
            if (!_isPopupActive)
                return;

            // Tick difference divided by ticks per second gives seconds. With a frequency of
            // 10,000,000 and a difference of 25,000,000, elapsed is 2.5, so the message expires.
            float elapsedSeconds = (float)(Stopwatch.GetTimestamp() - _startTimestamp) / Stopwatch.Frequency;

            if (elapsedSeconds >= DISPLAY_DURATION)
            {
                FinishActiveNotification();
                // The next message is promoted in the same frame, so no empty frame falls between
                // two messages, and its timer starts now.
                ShowNextIfIdle();
                if (!_isPopupActive)
                    return;
            }

            // Integer division, so a 1921-pixel canvas gives a centre of 960.
            int screenCenterX = canvasWidth / 2;
            int screenCenterY = canvasHeight / 2;

            // The opacity is fixed, so the message shows at constant translucency for its whole
            // duration with no fade.
            byte alpha = 180;

            EngineColor textColor = new EngineColor(255, 255, 255, alpha);
            renderer.DrawTextCentered(_activeText, screenCenterX, screenCenterY, textColor);
        }

        /// <summary>
        /// Hide any currently visible notification owned by the caller, and
        /// discard pending notifications owned by the caller. Other owners'
        /// messages remain queued.
        /// </summary>
        public static void Hide(NotificationOwner owner)
        {
            // Another owner's visible message is left to finish its full duration.
            if (_isPopupActive && ActiveNotificationOwner == owner)
                FinishActiveNotification();

            if (PendingNotifications.Count > 0)
            {
                // The count is taken once, so re-enqueued entries are not visited again. Rotating
                // the whole queue keeps the surviving entries in their original order.
                int count = PendingNotifications.Count;
                for (int i = 0; i < count; i++)
                {
                    QueuedNotification notification = PendingNotifications.Dequeue();
                    if (notification.Owner != owner)
                        PendingNotifications.Enqueue(notification);
                }
            }

            // If this owner's active message was cleared, the next waiting message from another
            // owner appears at once.
            ShowNextIfIdle();
        }

        /// <summary>
        /// Discards every queued and visible message and sets the shared owner back to None.
        /// </summary>
        public static void Reset()
        {
            PendingNotifications.Clear();
            _activeText = "";
            _startTimestamp = 0;
            _isPopupActive = false;
            ActiveNotificationOwner = NotificationOwner.None;
        }

        /// <summary>
        /// Puts the new message where the owner's first queued entry was and drops its later
        /// entries. If the owner has none queued, the message goes to the back. For example, [Zoom
        /// a, Volume b, Zoom c] with new text d becomes [Zoom d, Volume b].
        /// </summary>
        private static void ReplaceQueuedNotification(NotificationOwner owner, string message)
        {
            bool replaced = false;

            int count = PendingNotifications.Count;
            for (int i = 0; i < count; i++)
            {
                QueuedNotification notification = PendingNotifications.Dequeue();
                if (notification.Owner == owner)
                {
                    if (!replaced)
                    {
                        PendingNotifications.Enqueue(new QueuedNotification(owner, message));
                        replaced = true;
                    }
                    continue;
                }

                PendingNotifications.Enqueue(notification);
            }

            if (!replaced)
                PendingNotifications.Enqueue(new QueuedNotification(owner, message));
        }

        private static void ReplaceQueuedZoomNotification(string message)
        {
            ReplaceQueuedNotification(NotificationOwner.Zoom, message);
        }

        /// <summary>
        /// The display timer starts when a message is promoted, not when it was queued, so time
        /// spent waiting does not shorten its display.
        /// </summary>
        private static void ShowNextIfIdle()
        {
            if (_isPopupActive || PendingNotifications.Count == 0)
                return;

            QueuedNotification notification = PendingNotifications.Dequeue();
            _activeText = notification.Message;
            _startTimestamp = Stopwatch.GetTimestamp();
            _isPopupActive = true;
            ActiveNotificationOwner = notification.Owner;
        }

        /// <summary>
        /// Clears the active state without promoting the next message. Callers follow it with
        /// ShowNextIfIdle when a replacement should appear.
        /// </summary>
        private static void FinishActiveNotification()
        {
            _activeText = "";
            _startTimestamp = 0;
            _isPopupActive = false;
            ActiveNotificationOwner = NotificationOwner.None;
        }
    }
}
