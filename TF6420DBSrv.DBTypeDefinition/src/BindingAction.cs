/*
 * Describes one change to a connection string entry: remove it, add it, or reset its value. Entry
 * and Value are fixed once the object is built.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
    public class BindingAction
    {
        /// <summary>
        /// This overload leaves Value null, so the action carries no value.
        /// </summary>
        public BindingAction(ActionType type, string entry)
        {
            Type = type;
            Entry = entry;
            Value = null;
        }

        public BindingAction(ActionType type, string entry, string value)
        {
            Type = type;
            Entry = entry;
            Value = value;
        }

        public ActionType Type { get; private set; }
        public string Entry { get; private set; }
        public string Value { get; private set; }


        public enum ActionType
        {
            Remove,
            Add,
            ResetValue
        }
    }
}
