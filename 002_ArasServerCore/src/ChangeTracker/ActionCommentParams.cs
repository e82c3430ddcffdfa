using System;
using System.Collections.Generic;

namespace Aras.Server.Core.ChangeTracker
{
	/// <summary>
	/// Names and values are parallel lists: the value at index i belongs to the name at index i.
	/// </summary>
	internal class ActionCommentParams
	{
		//stored array of names of comment variables in a form {variable_name}
		protected List<string> ParamNames = new List<string>();

		//stored array of values of comment variables
		protected List<string> ParamValues = new List<string>();

		//constructor
		protected ActionCommentParams(string paramName, string paramVal)
		{
			ParamNames.Add(paramName);
			ParamValues.Add(paramVal);
		}

		//constructor
		protected ActionCommentParams(string paramName, string paramVal, string paramName2, string paramVal2)
		{
			ParamNames.Add(paramName);
			ParamValues.Add(paramVal);

			ParamNames.Add(paramName2);
			ParamValues.Add(paramVal2);
		}

		//insert stored values into comment pattern
		internal string ApplyToPattern(string pattern)
		{
			string s;

			s = pattern;
			for (var i = 0; i < ParamNames.Count; i++)
			{
				var name = ParamNames[i];
				var value = ParamValues[i];

				// A null or empty pattern gives an empty result.
				if (string.IsNullOrEmpty(s))
					s = string.Empty;

				// An empty name makes the literal "{}" the placeholder.
				if (string.IsNullOrEmpty(name))
					name = string.Empty;

				if (string.IsNullOrEmpty(value))
					value = string.Empty;
				// Pairs are applied in order, and all occurrences are replaced. A value that
				// contains a later placeholder is therefore replaced too: with a="{b}" and b="x",
				// "{a}" ends as "x".
				s = s.Replace("{" + name + "}", value);

			}
			return s;
		}

		//count of stored comment variables
		internal int Count
		{
			get
			{
				return ParamNames.Count;
			}
		}

		//get name of comment variables
		internal string GetName(int paramIndx)
		{
			return ParamNames[paramIndx];
		}

		//get value of comment variables
		internal string GetValue(int paramIndx)
		{
			return ParamValues[paramIndx];
		}

		//overwrite value of comment variable
		internal void SetValue(int paramIndx, string value)
		{
			// The index must be below Count.
			ParamValues[paramIndx] = value;
		}
	}
}
