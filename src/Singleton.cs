using UnityEngine;

public abstract partial class Singleton<T> : MonoBehaviour where T : MonoBehaviour 
{
    private static T instance;

    public static T Instance
    {
        get
        {
            return instance;
        }
    }

    protected virtual bool Persistent
    {
        get
        {
            return true;
        }
    }

    private bool SetInstanceToNullOnDestroy
    {
        get;
        set;
    }

    protected virtual void OnDestroy()
    {
        if( SetInstanceToNullOnDestroy )
        {
            instance = null;
        }
    }
}
