// Stand-in for AdvancedInspector's UDictionary (a dictionary Unity could serialize) and its
// data-changed interface. UDictionary is a plain Dictionary; Newtonsoft.Json writes it as a JSON
// object and reads it back into the game's subclass.
using System;
using System.Collections.Generic;

namespace AdvancedInspector
{
    public delegate void GenericEventHandler();

    /// <summary>Implemented by game data that tells the inspector when it changed.</summary>
    public interface IDataChanged
    {
        event GenericEventHandler OnDataChanged;

        void DataChanged();
    }

    [Serializable]
    public class UDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
