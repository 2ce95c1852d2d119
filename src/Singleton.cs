using UnityEngine;

public abstract partial class Singleton<T> : MonoBehaviour where T : MonoBehaviour 
{
    private static T instance;

    public static T Instance
    {
        get
        {
            // Null before the first Awake and after the kept instance is destroyed.
            return instance;
        }
    }

    /// <summary>
    /// Override to return false for an instance that should be destroyed with its scene.
    /// </summary>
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

    /// <summary>
    /// The Animator on the same GameObject, if any, looked up in Awake.
    /// </summary>
    protected Animator Animator
    {
        get;
        private set;
    }

    /// <summary>
    /// The first instance to wake becomes Instance; a later one (a scene loaded again) destroys
    /// itself. A Persistent instance survives scene loads.
    /// </summary>
    protected virtual void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this as T;
        // Set only on the kept instance, so a destroyed duplicate's OnDestroy leaves Instance
        // alone.
        SetInstanceToNullOnDestroy = true;
        Animator = GetComponent<Animator>();
        if (Persistent)
        {
            DontDestroyOnLoad(gameObject);
        }
    }

    protected virtual void OnDestroy()
    {
        if( SetInstanceToNullOnDestroy )
        {
            instance = null;
        }
    }
}
