/*
 * Ties an array to a key holder. The holder is either parsed from a base64 blob or created per
 * array in a static weak table shared by all SecureArray values of the same T.
 */
using System;
using System.Runtime.CompilerServices;

internal partial struct SecureArray<T>
{
    private SecuredKeyHolder m_key;

    public SecureArray(string base64Key)
        : this()
    {
        m_key = new SecuredKeyHolder { Reference = ProtectedValues.ParseKeyBlob(base64Key) };
    }

    private static readonly ConditionalWeakTable<T[], SecuredKeyAssociation> m_securedKeys = new ConditionalWeakTable<T[], SecuredKeyAssociation>();
    private static readonly object m_lockObj = new object();

    /// <summary>
    /// Returns true with null when no reference is set, and true with the array while its weak
    /// target lives. It returns false once that target is gone.
    /// </summary>
    private bool Is(out T[] value)
    {
        value = null;

        var wrapper = m_key?.Reference;
        if (wrapper == null)
        {
            return true;
        }

        value = wrapper.WeakTarget?.Target as T[];
        if (value != null)
        {
            return true;
        }

        return false;
    }

    public T[] GetArray()
    {
        return Resolve();
    }

    private void Set(T[] value)
    {
        SecuredKeyAssociation association;
        // The table is keyed by array identity, so setting the same array again reuses its
        // association and DefaultParameter.
        if (!SecureArray<T>.m_securedKeys.TryGetValue(value, out association))
        {
            var wrapper = new KeyReference
            {
                Info = new KeyInfo(),
                WeakTarget = new WeakReference(value),
                TrackingTarget = new WeakReference(value, true)
            };

            association = new SecuredKeyAssociation(value, wrapper, wrapper.Info);
            SecureArray<T>.m_securedKeys.Add(value, association);
        }

        m_key.Reference = association.DefaultParameter;
    }

    public void SetArray(T[] value)
    {
        lock (SecureArray<T>.m_lockObj)
        {
            if (value == null)
            {
                m_key = null;
                return;
            }

            // A fresh holder is created on each call, so copies of this struct keep their old one.
            m_key = new SecuredKeyHolder();
            Set(value);
        }
    }

    public void Replace(T[] value)
    {
        SetArray(value);
    }

    public void Reset()
    {
        SetArray(null);
    }
}
