/// <summary>
/// RegisterAble's store under the upper-case names its managers call.
/// </summary>
public class RegisterManager<KeyType, ValueType> : RegisterAble<KeyType, ValueType>
{
    public void Register(KeyType key, ValueType value)
    {
        register(key, value);
    }

    public bool HasKey(KeyType key)
    {
        return m_registed.ContainsKey(key);
    }

    public ValueType GetByKey(KeyType key)
    {
        return getByKey(key);
    }
}
