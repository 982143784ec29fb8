/*
 * Holds a string key paired with an EventState value in public, writable fields.
 */
using Intel.SBA.ServiceManager.Common;

namespace Intel.SBA.PCHealthCenter.Common
{
    public class DataItem
    {
        
        #region Public Members
        public string Key;
        public EventState Value;

        public DataItem(string key, EventState value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Leaves Key null and Value at its type's default until callers assign both fields.
        /// </summary>
        public DataItem()
        {
        }
        #endregion
    }
}
