/*
 * Serializable UDictionary subclass mapping GameObject keys to string values.
 */
using UnityEngine;
using AdvancedInspector;

[System.Serializable]
public class GOSDictionary : UDictionary<GameObject,string> {

}
