using UnityEngine;

public partial class DestroyOnGODestroyed : MonoBehaviour {

    // Once this object is gone, this one is destroyed too.
    public GameObject Target;

    void Update() {
      // Unity null check also catches a destroyed Target.
      if (Target == null) {
        CardEffectBase cardEffectBase = GetComponent<CardEffectBase>();
        if (cardEffectBase) {
          // Finish the effect before removal.
          cardEffectBase.OnFinished();
        }
        Destroy(gameObject);
      }
    }
}
