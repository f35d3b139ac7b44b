/*
 * A thin key/value registry built on a Dictionary.
 */
using System;
using System.Collections.Generic;

public class RegisterAble<KeyType, ValueType>
{
    protected Dictionary<KeyType, ValueType> m_registed = new Dictionary<KeyType, ValueType>();

    public void register(KeyType key, ValueType value)
    {
        // Uses indexer assignment, so registering an existing key again replaces the earlier
        // value.
        m_registed[key] = value;
    }

    public void unregister(KeyType key)
    {
        if (m_registed.ContainsKey(key))
        {
            m_registed.Remove(key);
        }
    }

    public virtual void unregisterAll()
    {
        m_registed.Clear();
    }

    public ValueType getByKey(KeyType key)
    {
        if (m_registed.ContainsKey(key))
        {
            return m_registed[key];
        }
        else
        {
            // A missing key returns default (null for reference types), which looks the same as a
            // stored default value.
            return default(ValueType);
        }
    }

    public Dictionary<KeyType, ValueType>.KeyCollection getAllKeys()
    {
        // Returns the dictionary's live key view, which changes with later registrations.
        return m_registed.Keys;
    }
}
