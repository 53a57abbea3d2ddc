// Stand-in: the library's hidden strings are base64 text that the product's own decoder turned
// into plain text. That decoder is not part of this source and none is written here: Decode
// hands its argument back unchanged, so every hidden string stays as it is stored.
internal static class StringDecoder
{
	internal static string Decode(string encoded)
	{
		return encoded;
	}
}
