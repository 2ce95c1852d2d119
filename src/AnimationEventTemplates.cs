/*
 * Holds editable templates that describe which animation events are recognised, each listing
 * function names and the string parameters allowed for them. Contains checks an AnimationEvent
 * against every template, while GetFunctionNames, GetParamNames and IsObjectFunction flatten or
 * query the lists, merging results across templates that share a function name.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class AnimationEventTemplates : MonoBehaviour {

	[System.Serializable]
	public partial class AnimEventInfo {
		public AnimEventInfo() {
		}

		public List<string> functionNames = new List<string>();

		public List<string> stringParameters = new List<string>();

		/// <summary>The event passes an object instead of a string parameter.</summary>
		public bool objectEvent;

		public bool IsStringEvent() {
			return !objectEvent;
		}

		public bool IsObjectEvent() {
			return objectEvent;
		}

		/// <summary>
		/// An event matches when its function is listed and its string parameter is listed, or the
		/// list holds the wildcard "*", or the template is an object event, which ignores the
		/// parameter entirely.
		/// </summary>
		public bool Match(AnimationEvent evt) {
			foreach (string fun in functionNames) {
				if (evt.functionName == fun) {
					if (stringParameters.Contains(evt.stringParameter) || stringParameters.Contains("*")) {
						return true;
					}
					if (IsObjectEvent()) {
						return true;
					}
				}
			}
			return false;
		}

		public override string ToString() {
			string s = "[";
			if (functionNames != null) {
				for (int i = 0; i < functionNames.Count; ++i) {
					if (i > 0) { s += ", "; }
					s += functionNames[i];
				}
			}
			s += "] (";
			if (IsObjectEvent()) {
				s += "Object";
			} else if (stringParameters != null) {
				// String templates report only a count, so a template with function Foo and two
				// parameters prints "[Foo] (2 Params)".
				s += stringParameters.Count + " Params";
			}
			s += ")";
			return s;
		}
	};

	public bool Contains(AnimationEvent e ) {
		foreach (AnimEventInfo info in eventTemplates) {
			if (info.Match(e)) {
				return true;
			}
		}
		return false;
	}

	public List<string> GetFunctionNames() {
		List<string> result = new List<string>();
		foreach( AnimEventInfo a in eventTemplates ) {
			foreach( string n in a.functionNames ) {
				result.Add(n);
			}
		}
		return result;
	}

	public List<string> GetParamNames( string function ) {
		List<string> result = new List<string>();
		foreach( AnimEventInfo a in eventTemplates ) {
			foreach( string n in a.functionNames ) {
				if ( n == function ) {
					foreach ( string p in a.stringParameters ) {
						result.Add( p );
					}
				}
			}
		}
		return result;
	}

	public bool IsObjectFunction( string function ) {
		foreach( AnimEventInfo a in eventTemplates ) {
			foreach( string n in a.functionNames ) {
				if ( n == function ) {
					if (a.IsObjectEvent()) {
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Runs in the editor when inspector values change: any template naming PlayCharacterSound has
	/// its parameters replaced by the names of Performer.ECharacterSounds, so hand edits to that
	/// list are discarded.
	/// </summary>
	void OnValidate() {
		foreach (var e in eventTemplates) {
			foreach( var fun in e.functionNames ) {
				if ( fun == "PlayCharacterSound") {
					e.stringParameters.Clear();
					System.Array values = System.Enum.GetValues(typeof(Performer.ECharacterSounds));
					foreach ( var v in values ) {
						if (v.ToString() != string.Empty) {
							e.stringParameters.Add(v.ToString());
						}
					}
				}
			}
		}
	}

	public List<AnimEventInfo> eventTemplates = new List<AnimEventInfo>();
}
