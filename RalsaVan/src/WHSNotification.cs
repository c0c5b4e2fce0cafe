/*
 * Holds one notification for the home server console and tracks whether its text has changed since
 * it was last posted. Add posts it through a WHSInfoClass and remembers that object, and Remove
 * withdraws it by id and forgets the object. Repost posts it again only when it is still attached
 * and one of the settable properties has changed. Calls must therefore start with Add, because
 * Remove or Repost before that do nothing.
 */
using System;

using Microsoft.HomeServer.SDK.Interop.v1;

namespace RalsaVan
{
    [Serializable]
    public class WHSNotification
    {
        string _id;
        string _header;
        string _message;
        WHS_Notification_Severity _severity;
        string _helpFile;
        string _helpSection;
        string _helpLinkText;
        /// <summary>
        /// Only the second constructor sets this; the others leave it false. It is never passed to
        /// AddNotification, but changing it still marks the notification as changed.
        /// </summary>
        bool   _suppressed;

        /// <summary>
        /// Set by Add and cleared by Remove; null means the notification is not posted.
        /// </summary>
        private WHSInfoClass _whs;
        /// <summary>
        /// Set by any setter that receives a different value and cleared by each Add.
        /// </summary>
        private bool _hasChanged;

        public WHSNotification(string id, string header, string message, WHS_Notification_Severity severity)
        {
            _id = id;
            _header = header;
            _message = message;
            _severity = severity;
            _helpFile = null;
            _helpSection = null;
            _helpLinkText = null;
        }

        public WHSNotification(string id, string header, string message, WHS_Notification_Severity severity, bool suppressed)
        {
            _id = id;
            _header = header;
            _message = message;
            _severity = severity;
            _suppressed = suppressed;
            _helpFile = null;
            _helpSection = null;
            _helpLinkText = null;
        }

        public WHSNotification(string id, string header, string message, WHS_Notification_Severity severity,
                               string helpFile, string helpSection, string helpLinkText)
        {
            _id = id;
            _header = header;
            _message = message;
            _severity = severity;
            _helpFile = helpFile;
            _helpSection = helpSection;
            _helpLinkText = helpLinkText;
        }

        public string Id
        {
            get
            {
                return _id;
            }
        }

        public string HelpFile
        {
            get
            {
                return _helpFile;
            }
        }

        public string HelpSection
        {
            get
            {
                return _helpSection;
            }
        }

        public string HelpLinkText
        {
            get
            {
                return _helpLinkText;
            }
        }

        public string Header
        {
            get
            {
                return _header;
            }
            set
            {
                // Assigning the same value leaves _hasChanged untouched, so a later Repost won't
                // post again for it.
                if (_header != value)
                {
                    _hasChanged = true;
                    _header = value;
                }
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                if (_message != value)
                {
                    _hasChanged = true;
                    _message = value;
                }
            }
        }

        public WHS_Notification_Severity Severity
        {
            get
            {
                return _severity;
            }
            set
            {
                if (_severity != value)
                {
                    _hasChanged = true;
                    _severity = value;
                }
            }
        }

        public bool Suppressed
        {
            get
            {
                return _suppressed;
            }
            set
            {
                if(_suppressed != value)
                {
                    _hasChanged = true;
                    _suppressed = value;
                }
            }
        }

        public void Add(WHSInfoClass whs)
        {
            _whs = whs;
            _whs.AddNotification(_id, _severity, _header, _message, _helpFile, _helpSection, _helpLinkText);
            // Clearing the flag after posting means a Repost right after Add does nothing until a
            // property changes.
            _hasChanged = false;
        }

        public void Remove()
        {
            if (_whs != null)
            {
                _whs.RemoveNotification(_id);
                // Dropping the reference makes later Repost calls no-ops until Add is called
                // again.
                _whs = null;
            }
        }

        public void Repost()
        {
            if (_whs != null && _hasChanged)
            {
                // Reposting reuses the same id and the current field values, and clears
                // _hasChanged through Add.
                Add(_whs);
            }
        }
    }
}
