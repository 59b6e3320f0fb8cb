using System;
using System.Collections.Generic;
using System.Linq;

namespace TF6420DBSrv.DBTypeDefinition
{
	/// <summary>
	/// A class to validate two data schema values.
	/// </summary>
	public class ValidatedSchemaValue
	{
		/// <summary>
		/// Source value
		/// </summary>
		public DataSchemaItem SourceValueInfo;
		/// <summary>
		/// Target value
		/// </summary>
		public DataSchemaItem TargetValueInfo;

		/// <summary>
		/// This list is created once and handed out directly by DependentSchemaValues, so callers
		/// fill it in place.
		/// </summary>
		private List<ValidatedSchemaValue> _dependentSchemaValues = new List<ValidatedSchemaValue>();


		/// <summary>
		/// Initialized a new instance without validating.
		/// </summary>
		public ValidatedSchemaValue()
		{
		}

		/// <summary>
		/// Initialized a new instance with source and target values.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		public ValidatedSchemaValue(DataSchemaItem? source, DataSchemaItem? target)
		{
			// Either side may be null. A null source reads as Remaining and a null target as
			// NotFound; with both null, Remaining wins because the source is checked first.
			SourceValueInfo = source;
			TargetValueInfo = target;
		}

		/// <summary>
		/// Defines a validation result on the current two source and target values.
		/// </summary>
		public ValidationResult ValidationState
		{
			// Recomputed on every read, and each dependent's state is read up to three times per
			// loop, so the cost grows with nesting depth.
			get
			{
				// result the not validated result by default.
				ValidationResult result = ValidationResult.NotValidated;

				// when the source info is null, it is a remain.
				if (SourceValueInfo == null)
				{
					// only remain flag is set
					result |= ValidationResult.Remaining;
				}
				// when the target info is null, it is a not found.
				else if (TargetValueInfo == null)
				{
					// only not found flag is set
					result |= ValidationResult.NotFound;
				}
				// when both properties are set, it is a validation of this two properties
				else
				{
					// iterated through all dependent schema values and compare the validation state.
					foreach (var dependent in DependentSchemaValues)
					{
						// when one dependent item could not be found.
						if (dependent.ValidationState.HasFlag(ValidationResult.NotFound) || dependent.ValidationState.HasFlag(ValidationResult.ContainsNotFound))
						{
							// add the not found flag into the result
							result |= ValidationResult.ContainsNotFound;
						}

						// when one dependent item has a remaining state
						if (dependent.ValidationState.HasFlag(ValidationResult.Remaining) || dependent.ValidationState.HasFlag(ValidationResult.ContainsRemaining))
						{
							// add the contains remaining flag.
							result |= ValidationResult.ContainsRemaining;
						}

						// when the validation is not valid and no contains remaining, the result is a warning.
						if (dependent.ValidationState > ValidationResult.Valid)
						{
							// This relies on the numeric order of ValidationResult: any value
							// above Valid counts as not valid.
							result |= ValidationResult.Warning;
						}
					}

					// for string and text, we have to cut the second part like xs:minLenght=100 and compare it anyway.
					string sourceType = SourceValueInfo.TypeName.Split('(').First();
					// Only the part before '(' is compared. For example, "VARCHAR(100)" becomes
					// "VARCHAR", and a name without '(' is kept whole. A null TypeName throws
					// here.
					string targetType = TargetValueInfo.TypeName.Split('(').First();

					// when the source and target types are different, validation is a warning or contains wanring.
					if (!CheckTypeParity(sourceType, targetType))
					{
						// add the different type information.
						result |= ValidationResult.DifferentType;
					}

					// when both data values have different length, it is a warning.
					if (SourceValueInfo.Length != TargetValueInfo.Length)
					{
						// this is a warning.
						result |= ValidationResult.DifferentLength;

						// add the warning flag.
						result |= ValidationResult.Warning;
					}
				}

				// when the flags is not valid, it is a priority over the warning flag
				if (result > ValidationResult.Valid)
				{
					// add the warning flag
					result |= ValidationResult.Warning;

					// remove the valid flag when set earlier.
					if (result.HasFlag(ValidationResult.Valid))
					{
						// XOR clears Valid only because HasFlag confirmed it is set; on an unset
						// flag XOR would set it instead.
						result ^= ValidationResult.Valid;
					}
				}
				else
				{
					// set the valid flag when everything is valid.
					result |= ValidationResult.Valid;
				}

				// return the validation result.
				return result;
			}
		}

		// well, this sadly is not very smart, but only way to defining the type parity here.
		private static Dictionary<string, string[]> TypeParityExceptions = new Dictionary<string, string[]>()
		{
			// object id to a byte[]
			{ "OBJECTID", new[] { "BYTE[]", "T_ObjectId_MongoDB" } },
            // a byte[] to ObjectId
            { "BYTE[]", new[] { "OBJECTID", "T_ObjectId_MongoDB" } },
		};

		/// <summary>
		/// Check if there is a type parity. Sadly, this is very static.
		/// </summary>
		/// <param name="FirstType"></param>
		/// <param name="SecondType"></param>
		/// <returns></returns>
		public static bool CheckTypeParity(string FirstType, string SecondType)
		{
			// Exact, case-sensitive match.
			if (FirstType == SecondType)
				return true;

			// The lookup is keyed by FirstType only, so each direction needs its own entry.
			// ("OBJECTID", "BYTE[]") matches, while ("T_ObjectId_MongoDB", "OBJECTID") does not,
			// because that name is not a key.
			if (TypeParityExceptions.ContainsKey(FirstType) && TypeParityExceptions[FirstType].Contains(SecondType))
				return true;

			return false;
		}

		/// <summary>
		/// gets a list of dependent schema values, List.Add and List.remove do work.
		/// </summary>
		public List<ValidatedSchemaValue> DependentSchemaValues
		{
			get
			{
				// The live list is returned, not a copy, so changes made through it affect
				// ValidationState.
				return _dependentSchemaValues;
			}
		}
	}
}
