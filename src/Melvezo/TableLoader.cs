/*
 * Base for loaders of CSV tables stored as text resources. LoadCSV splits the text into lines and
 * checks the file's two header lines, names then types, against the expected ones. For each
 * expected column it records the file's column index in ColumnIndices. ParseLine splits a data row
 * while keeping quoted commas. The Read helpers convert cell values split on BAR_SEPARATORS.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Melvezo
{
	public class TableLoader
	{
		protected List<int> ColumnIndices;

		//-------------------------------------------------------

		public static string[] ParseLine(string line)
		{
			// Splits on COMMA_SEPARATORS, then rejoins the tokens inside quotes, strips the quotes
			// and compacts the array in place. Example: a,"b,c",d splits into a, "b, c", d; the
			// second token opens a quote and the third closes it, giving a, b,c, d with one token
			// removed.
			int tokenStart = -1;
			int removedCount = 0;
            var tokens = line.Split(Separator.COMMA_SEPARATORS);
            
            for (int i=0; i<tokens.Length; i++)
            {
                var counted_i = i-removedCount;
                tokens[counted_i] = tokens[i];

                var token = tokens[counted_i];

                if (tokenStart > -1)
                {
                    tokens[tokenStart] += "," + token;
					++removedCount;

					if (token.Length > 0 && token[token.Length-1] == '\"')
					{
                        tokens[tokenStart] = tokens[tokenStart].Substring(1, tokens[tokenStart].Length-2);
						tokenStart = -1;
					}
                }
                else if (token.Length > 1 && token[0] == '\"' && token[token.Length-1] == '\"')
                    tokens[counted_i] = token.Substring(1, token.Length-2);
                else if (token.Length > 0 && token[0] == '\"')
                    tokenStart = counted_i;
            }

			// Drops the slots freed by merged tokens; an unclosed quote keeps its leading quote,
			// with everything after it joined on.
			Array.Resize(ref tokens, tokens.Length - removedCount);

			return tokens;
		}

		protected string[] LoadCSV(string resourcesPath, string firstLine, string secondLine)
		{
			var text = ResourcesEx.LoadTextResource(resourcesPath);

			// Empty lines are dropped; the returned array still starts with the two header lines,
			// so data rows begin at index 2.
			var lines = text.Split(Separator.LINE_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length < 2)
			{
				Debug.LogError("TableLoaderBase.LoadCSV(): CSV Format Invalid: " + resourcesPath);
				return null;
			}

			if (BuildColumnIndex(lines, firstLine, secondLine) == false)
			{
				Debug.LogError("TableLoaderBase.LoadCSV(): CSV Format Invalid: " + resourcesPath);
				return null;
			}

			return lines;
		}

		protected Vector2 ReadVector2(string value)
		{
			// float.Parse uses the current culture and throws on a bad number; too few parts throw
			// on indexing.
			var xy = value.Split(Separator.BAR_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

			var x = float.Parse(xy[0]);
			var y = float.Parse(xy[1]);

			return new Vector2(x, y);
		}

		protected Vector3 ReadVector3(string value)
		{
			var xyz = value.Split(Separator.BAR_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

			var x = float.Parse(xyz[0]);
			var y = float.Parse(xyz[1]);
			var z = float.Parse(xyz[2]);

			return new Vector3(x, y, z);
		}

        protected List<string> ReadStringList(string value)
        {
            var list = value.Split(Separator.BAR_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
            var strIds = new List<string>(list.Length);
            for (int k=0; k<list.Length; k++)
                strIds.Add(list[k].Trim());

            return strIds;
        } 

        protected HashSet<string> ReadStringSet(string value)
        {
            var list = value.Split(Separator.BAR_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
            var strIds = new HashSet<string>();
            // The set drops entries that become equal after trimming.
            for (int k=0; k<list.Length; k++)
                strIds.Add(list[k].Trim());

            return strIds;
        }

		protected T ReadEnum<T>(string str)
		{
			if (str.IsNullOrEmpty())
				return default(T);

			// Single flags => multiple flags
			if (str.IndexOf('|') != -1)
				str = str.Replace('|', ',');

			// Any '|' is now ',', the comma form used for combined flag values.
			object value = EnumEx.Parse(typeof(T), str, true);
			// A null parse result is logged and default(T) is returned.
			if (value == null)
			{
				UnityEngine.Debug.LogWarning("Invalid String for " + typeof(T).Name + ": " + str);
				return default(T);
			}

			return (T)value;
		}

		//----------------

		bool BuildColumnIndex(string[] lines, string firstLine, string secondLine)
		{
			// Each expected name is looked up in the file's first line, and its type is checked
			// against the second line at the same position, so columns may come in any order.
			// Example: expected Id,Name / int,string against a file with Name,Id / string,int
			// gives ColumnIndices 1, 0.
			var traits1 = firstLine.Split(Separator.COMMA_SEPARATORS);
			var traits2 = secondLine.Split(Separator.COMMA_SEPARATORS);
			
			var fields1 = lines[0].Split(Separator.COMMA_SEPARATORS);
			var fields2 = lines[1].Split(Separator.COMMA_SEPARATORS);

			ColumnIndices = new List<int>(traits1.Length);

			for (int i = 0; i < traits1.Length; ++i)
			{
				var fieldName = traits1[i];
				var fieldType = traits2[i];

				var index = Array.IndexOf(fields1, fieldName);
				if (index == -1)
					return false;
				// A missing name or a type mismatch fails the whole load.
				if (fields2[index] != fieldType)
					return false;
				
				ColumnIndices.Add(index);
			}
			
			return true;
		}
	}
}
