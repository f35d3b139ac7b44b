/*
 * Holds one value whose type is limited to int, long, bool, DateTime or string, and compares two
 * such values. InitVar must run first to fix the type and set a default; SetVarValue then converts
 * each input to that type, and EqualsVar checks the type before the value. Any other type throws
 * an Exception.
 */
using System;

public class DataVar
{
    private Type m_type;
    private Object m_value;

    public void InitVar(Type type)
    {
        m_type = type;
        if (m_type == typeof(int))
        {
            m_value = 0;
        }
        else if (m_type == typeof(long))
        {
            m_value = (long)0;
        }
        else if (m_type == typeof(bool))
        {
            m_value = false;
        }
        else if (m_type == typeof(DateTime))
        {
            m_value = DateTime.MinValue;
        }
        else if (m_type == typeof(string))
        {
            // A string starts as null, which EqualsVar handles in its null branch before any cast.
            m_value = null;
        }
        else
        {
            throw new Exception("Unknown var type." + m_type);
        }
    }

    public void SetVarValue(Object value)
    {
        if (m_type == typeof(int))
        {
            // Each Convert call throws if the input cannot be converted; for example, "12" becomes
            // 12 for an int var.
            m_value = Convert.ToInt32(value);
        }
        else if (m_type == typeof(long))
        {
            m_value = Convert.ToInt64(value);
        }
        else if (m_type == typeof(bool))
        {
            m_value = Convert.ToBoolean(value);
        }
        else if (m_type == typeof(DateTime))
        {
            m_value = Convert.ToDateTime(value);
        }
        else if (m_type == typeof(string))
        {
            // Convert.ToString turns a null input into an empty string, so after a set a string
            // var no longer holds null.
            m_value = Convert.ToString(value);
        }
        else
        {
            // If InitVar was never called, m_type is null and every call ends here.
            throw new Exception("Unknown var type." + m_type);
        }
    }

    public Object GetVarValue()
    {
        return m_value;
    }

    /// <summary>
    /// varName is not used; this returns the type fixed by InitVar.
    /// </summary>
    public Type GetVarType(string varName)
    {
        return m_type;
    }

    public bool EqualsVar(DataVar b)
    {
        if (m_type != b.m_type)
        {
            return false;
        }

        // Only a string var that has not been set yet holds null here, so two such vars count as
        // equal.
        if (m_value == null)
        {
            if (b.m_value != null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        if (m_type == typeof(int))
        {
            if ((int)m_value == (int)b.m_value)
            {
                return true;
            }
        }
        else if (m_type == typeof(long))
        {
            if ((long)m_value == (long)b.m_value)
            {
                return true;
            }
        }
        else if (m_type == typeof(bool))
        {
            if ((bool)m_value == (bool)b.m_value)
            {
                return true;
            }
        }
        else if (m_type == typeof(DateTime))
        {
            // CompareTo compares ticks only, so two values that differ only in Kind count as
            // equal.
            if (((DateTime)m_value).CompareTo((DateTime)b.m_value) == 0)
            {
                return true;
            }
        }
        else if (m_type == typeof(string))
        {
            if (((string)m_value).Equals((string)b.m_value))
            {
                return true;
            }
        }
        else
        {
            throw new Exception("Unknown var type." + m_type);
        }
        // Reached when both values have a known type but differ.
        return false;
    }
}
