/*
 * Turns base64 key blobs into KeyReference objects, and protects arrays through
 * CipherHelpers.TransformBlocks with the global margins and a table from GlobalPackingConvert.
 */
using System;

internal static class ProtectedValues
{
    public static KeyReference ParseKeyBlob(string base64Key)
    {
        byte[] sKey = EncodingHelper.DecodeBase64(base64Key);

        if (sKey == null)
        {
            return null;
        }

        // A 4-byte blob holds only a size: it is mixed with Left, read as an Int32 and cleared. A
        // longer blob is kept whole as the key after its first four bytes are zeroed.
        if (sKey.Length == 4)
        {
            Margins margins = MarginsProvider.GetMargins();
            Packing.Mix32(sKey, 0, margins.Left);
            int length = ByteConverter.ToInt32(sKey, 0);

            Array.Clear(sKey, 0, sKey.Length);
            return new KeyReference { Info = new KeyInfo { Size = length, DontDestroy = true } };
        }

        Array.Clear(sKey, 0, 4);
        return new KeyReference { Info = new KeyInfo { Key = sKey, KeySize = 4, DontDestroy = true, IncludedOffset = true } };
    }

    public static byte[] ProtectBytes(Array key)
    {
        if (key == null)
        {
            return null;
        }

        if (key.Length == 0)
        {
            return (new byte[0]);
        }

        return CipherHelpers.TransformBlocks(key, MarginsProvider.GetMargins(), ExpandKey);
    }

    private static byte[] ExpandKey()
    {
        return (byte[])GlobalPackingConvert.GetConvert().To(GlobalPackingConvert.GetTargetType(), "", null);
    }
}
