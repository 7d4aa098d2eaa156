/*
 * Defines an abstract logging contract for errors at three severities and for tracked events with
 * optional key-value data; subclasses supply every method.
 */
using System;
using System.Collections.Generic;

namespace Gem.Core
{
    public abstract class InsightsUtils
    {
        #region Error block

        public abstract void LogError(Exception e);

        public abstract void LogWarning(Exception e);

        public abstract void LogCritical(Exception e);

        #endregion

        #region TrackEvent block

        public abstract void Track(string message);

        public abstract void Track(string message, Dictionary<string, string> data);

        #endregion

        /// <summary>
        /// Protected, so only subclasses can create one.
        /// </summary>
        protected InsightsUtils() { }
    }
}
