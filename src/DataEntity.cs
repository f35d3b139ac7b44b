/*
 * Base for objects whose fields live in a name-to-DataVar dictionary instead of as C# members.
 * CreateInstance builds a subclass through its parameterless constructor and then calls
 * OnCreateInstance, where the subclass registers its variables with RegisterVar. Values are then
 * read and written by name, and Equals compares two entities variable by variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public abstract class DataEntity
{
    protected Dictionary<String, DataVar> m_dataVars = new Dictionary<String, DataVar>();

    protected abstract void OnCreateInstance();
    public static DataEntity CreateInstance(Type DataEntityType)
    {
        DataEntity entity = (DataEntity)Activator.CreateInstance(DataEntityType);
        entity.OnCreateInstance();

        return entity;
    }

    protected void RegisterVar(String varName, Type type)
    {
        DataVar var = new DataVar();
        var.InitVar(type);
        // Dictionary.Add throws when the name is already registered.
        m_dataVars.Add(varName, var);
    }

    public List<String> GetAllVarNames()
    {
        List<String> elements = new List<string>();
        foreach (KeyValuePair<String, DataVar> entity in m_dataVars)
        {
            elements.Add(entity.Key);
        }

        return elements;
    }

    public void SetVarValue(String varName, object value)
    {
        // An unregistered name throws KeyNotFoundException here and in the two getters below.
        m_dataVars[varName].SetVarValue(value);
    }
    public object GetVarValue(String varName)
    {
        return m_dataVars[varName].GetVarValue();
    }
    public Type GetVarType(String varName)
    {
        return m_dataVars[varName].GetVarType(varName);
    }

    public bool Equals(DataEntity b)
    {
        // Equal counts, plus every key being found in b, mean that both entities hold the same set
        // of names.
        if (m_dataVars.Count != b.m_dataVars.Count)
        {
            return false;
        }

        foreach (KeyValuePair<String, DataVar> entity in m_dataVars)
        {
            // A name missing from b makes the two unequal.
            if (!b.m_dataVars.ContainsKey(entity.Key) || entity.Value.EqualsVar(b.m_dataVars[entity.Key]) == false)
            {
                return false;
            }
        }

        return true;
    }
}
