//
// Stand-in for the host video editor's SDK, which no registry serves: only
// what the Dordavo property page and the example host use.
//
using System;
using System.Collections.Generic;
using System.Text;

namespace Sony.MediaSoftware
{
    public interface IMessage
    {
    }

    public interface IMessageRecipient
    {
        void ReceiveMessage(IMessage msg);
    }

    public interface ISettingsEx
    {
        void GetInt32(string name, uint instanceID, out int value);
        void GetUInt32(string name, uint instanceID, out uint value);
        void GetBool(string name, uint instanceID, out bool value);
        void SetInt32(string name, uint instanceID, int value);
        void SetUInt32(string name, uint instanceID, uint value);
        void SetBool(string name, uint instanceID, bool value);
    }

    //
    // A device's settings: each value is kept under its name and instance ID,
    // and every registered recipient is told of each change. A value never set
    // reads as 0 or false.
    //
    public class Settings : ISettingsEx
    {
        private SortedDictionary<string, object> myValues
            = new SortedDictionary<string, object>(StringComparer.Ordinal);
        private List<IMessageRecipient> myRecipients = new List<IMessageRecipient>();

        private class ChangeMessage : IMessage
        {
        }

        public void BeginNotifications(IMessageRecipient recipient)
        {
            myRecipients.Add(recipient);
        }

        public void EndNotifications(IMessageRecipient recipient)
        {
            myRecipients.Remove(recipient);
        }

        public void GetInt32(string name, uint instanceID, out int value)
        {
            value = unchecked((int)Read(name, instanceID));
        }

        public void GetUInt32(string name, uint instanceID, out uint value)
        {
            value = unchecked((uint)Read(name, instanceID));
        }

        public void GetBool(string name, uint instanceID, out bool value)
        {
            value = Read(name, instanceID) != 0;
        }

        public void SetInt32(string name, uint instanceID, int value)
        {
            Write(name, instanceID, value);
        }

        public void SetUInt32(string name, uint instanceID, uint value)
        {
            Write(name, instanceID, value);
        }

        public void SetBool(string name, uint instanceID, bool value)
        {
            Write(name, instanceID, value);
        }

        //
        // Every value, one "name[instance]=value" a line.
        //
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in myValues)
            {
                text.Append(pair.Key).Append('=').Append(pair.Value).AppendLine();
            }
            return text.ToString();
        }

        private static string Key(string name, uint instanceID)
        {
            return name + "[" + instanceID + "]";
        }

        private long Read(string name, uint instanceID)
        {
            object value;
            if (!myValues.TryGetValue(Key(name, instanceID), out value))
            {
                return 0;
            }
            return Convert.ToInt64(value);
        }

        private void Write(string name, uint instanceID, object value)
        {
            myValues[Key(name, instanceID)] = value;
            foreach (IMessageRecipient recipient in myRecipients.ToArray())
            {
                recipient.ReceiveMessage(new ChangeMessage());
            }
        }
    }
}
