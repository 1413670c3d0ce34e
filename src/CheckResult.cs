using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// The result of a check.
    /// </summary>
    [Flags]
    public enum CheckResultCode
    {
        /// <summary>
        /// Zero sets no flag, so a combined result stays Ok until some check ORs in Error.
        /// </summary>
        Ok = 0,
        Error = 1,
    }

    /// <summary>
    /// When a working element checks itself again.
    /// </summary>
    public enum CheckMode
    {
        /// <summary>Only when it changed since the last check.</summary>
        CheckIfNecessary,

        /// <summary>On every check.</summary>
        ForceCheck,
    }

    /// <summary>
    /// The failures of a check: each failed working element with its message.
    /// </summary>
    [Serializable]
    public class CheckResultContainer : Collection<KeyValuePair<IWorkingElement, Message>>
    {
        public void AddResult(IWorkingElement element, Message message)
        {
            Add(new KeyValuePair<IWorkingElement, Message>(element, message));
        }

        /// <summary>
        /// Results are appended in their given order and duplicates are kept, so one element can
        /// appear with several messages.
        /// </summary>
        public void AddResults(CheckResultContainer results)
        {
            foreach (var result in results)
            {
                Add(result);
            }
        }
    }
}
