using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The properties of a device that are written into the outings offloaded or logged from it:
    /// its name, category and comments, when they were last changed, and how it is offloaded.
    /// </summary>
    [Serializable]
    public sealed class DeviceOffloadProperties
    {
        private string m_name;
        private string m_deviceCategory;
        private string m_shortComment;
        private string m_longComment;
        private string m_userComment;
        private DateTime m_propertiesTimestamp;
        private AutoOffloadMode m_autoOffloadMode;

        /// <summary>
        /// Gets the device name written into outings.
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Gets the device category written into outings.
        /// </summary>
        public string DeviceCategory
        {
            get { return m_deviceCategory; }
        }

        /// <summary>
        /// Gets the short comment.
        /// </summary>
        public string ShortComment
        {
            get { return m_shortComment; }
        }

        /// <summary>
        /// Gets the long comment.
        /// </summary>
        public string LongComment
        {
            get { return m_longComment; }
        }

        /// <summary>
        /// Gets the user comment.
        /// </summary>
        public string UserComment
        {
            get { return m_userComment; }
        }

        /// <summary>
        /// Gets the time the properties were last updated.
        /// </summary>
        public DateTime PropertiesTimestamp
        {
            get { return m_propertiesTimestamp; }
        }

        /// <summary>
        /// Gets or sets how the device's outings are offloaded.
        /// </summary>
        public AutoOffloadMode AutoOffloadMode
        {
            get { return m_autoOffloadMode; }
            set
            {
                if (m_autoOffloadMode != value)
                {
                    m_autoOffloadMode = value;
                    AutoOffloadModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Replaces the properties; each one that changes raises its event, and
        /// <see cref="PropertiesChanged"/> is raised once when any of them changed.
        /// </summary>
        public void UpdateProperties(string name, string deviceCategory, string shortComment, string longComment, string userComment, DateTime timestamp)
        {
            bool changed = false;

            if (m_name != name)
            {
                m_name = name;
                changed = true;
                NameChanged?.Invoke(this, EventArgs.Empty);
            }

            if (m_deviceCategory != deviceCategory)
            {
                m_deviceCategory = deviceCategory;
                changed = true;
                DeviceCategoryChanged?.Invoke(this, EventArgs.Empty);
            }

            if (m_shortComment != shortComment)
            {
                m_shortComment = shortComment;
                changed = true;
                ShortCommentChanged?.Invoke(this, EventArgs.Empty);
            }

            if (m_longComment != longComment)
            {
                m_longComment = longComment;
                changed = true;
                LongCommentChanged?.Invoke(this, EventArgs.Empty);
            }

            if (m_userComment != userComment)
            {
                m_userComment = userComment;
                changed = true;
                UserCommentChanged?.Invoke(this, EventArgs.Empty);
            }

            if (m_propertiesTimestamp != timestamp)
            {
                m_propertiesTimestamp = timestamp;
                changed = true;
            }

            if (changed)
                PropertiesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces the name only (the Toolset's device list edits one property at a time).
        /// </summary>
        public void UpdateName(string name, DateTime timestamp) => UpdateProperties(name, m_deviceCategory, m_shortComment, m_longComment, m_userComment, timestamp);

        /// <summary>
        /// Replaces the device category only.
        /// </summary>
        public void UpdateDeviceCategory(string deviceCategory, DateTime timestamp) => UpdateProperties(m_name, deviceCategory, m_shortComment, m_longComment, m_userComment, timestamp);

        /// <summary>
        /// Replaces the short comment only.
        /// </summary>
        public void UpdateShortComment(string shortComment, DateTime timestamp) => UpdateProperties(m_name, m_deviceCategory, shortComment, m_longComment, m_userComment, timestamp);

        /// <summary>
        /// Replaces the long comment only.
        /// </summary>
        public void UpdateLongComment(string longComment, DateTime timestamp) => UpdateProperties(m_name, m_deviceCategory, m_shortComment, longComment, m_userComment, timestamp);

        /// <summary>
        /// Replaces the user comment only.
        /// </summary>
        public void UpdateUserComment(string userComment, DateTime timestamp) => UpdateProperties(m_name, m_deviceCategory, m_shortComment, m_longComment, userComment, timestamp);

        [field: NonSerialized]
        public event EventHandler NameChanged;

        [field: NonSerialized]
        public event EventHandler DeviceCategoryChanged;

        [field: NonSerialized]
        public event EventHandler ShortCommentChanged;

        [field: NonSerialized]
        public event EventHandler LongCommentChanged;

        [field: NonSerialized]
        public event EventHandler UserCommentChanged;

        [field: NonSerialized]
        public event EventHandler AutoOffloadModeChanged;

        /// <summary>
        /// Raised once after <see cref="UpdateProperties"/> changed any property.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler PropertiesChanged;
    }
}
