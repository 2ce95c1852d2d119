/*
 * Keeps the game's list of mail messages and moves it to and from a MailManConfig, where
 * ConfigBase.Save and Load turn it into and back from a list of strings. Its Id is the Value of
 * its ConfigId, or null when none is set.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class MailMan : Singleton<MailMan>, IConfigResource
{
    private partial class MailManConfig : ConfigBase
    {
        public List<string> messages;

        public MailManConfig()
        {
            this.messages = new List<string>();
        }
    }

    [SerializeField]
    private ConfigId configId;

    /// <summary>Every message the game can send, in order.</summary>
    public List<MailMessage> messages = new List<MailMessage>();

    public void GetConfig(ref ConfigBase o)
    {
        o = new MailManConfig();
        MailManConfig config = o as MailManConfig;

        config.messages = ConfigBase.Save<MailMessage>(this.messages);
    }

    public void LoadConfig(object o)
    {
        // Expects o to be a MailManConfig; with any other type the cast yields null and the next
        // line throws.
        MailManConfig config = o as MailManConfig;
        this.messages = ConfigBase.Load<MailMessage>(config.messages);
    }

    public string Id { get { return configId == null ? null : configId.Value; } }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls this when the component is added or reset, so each new MailMan starts with a
    /// fresh ConfigId.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }
}
