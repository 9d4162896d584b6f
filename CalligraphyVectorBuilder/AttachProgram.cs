/*
 * Keeps the attach options and a string title cache keyed by PairKey. Both private key structs
 * store the same four read-only strings: character, artist, previous character and next character.
 */
using System.Collections.Generic;
using System.Text.Json;
namespace CalligraphyVectorBuilder
{
internal sealed class AttachProgram
{
	/// <summary>
	/// This is a readonly struct with no custom equality, so two keys are equal when all four
	/// strings match by value.
	/// </summary>
	private readonly struct PairKey
	{
		private readonly string _character;
		private readonly string _artist;
		private readonly string _previousCharacter;
		private readonly string _nextCharacter;
	}
	private readonly struct TitleCacheKey
	{
		private readonly string _character;
		private readonly string _artist;
		private readonly string _previousCharacter;
		private readonly string _nextCharacter;
	}
	private readonly BuilderOptions _options;
	private readonly Dictionary<PairKey, string> _titleCache;
}
}
