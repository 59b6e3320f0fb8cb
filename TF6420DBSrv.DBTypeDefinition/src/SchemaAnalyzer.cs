/*
 * Compares a source schema tree against a target tree, matching child items by ColumnName and
 * recursing into matched pairs. One overload returns combined ValidationResult flags and builds a
 * merged copy of the source tree that marks missing and extra columns. The other builds a
 * ValidatedSchemaValue tree that pairs each source item with its target item or with null. Both
 * keep a copy of the target's children and remove matched ones, so whatever is left is a target
 * column with no source counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;

namespace TF6420DBSrv.DBTypeDefinition
{
    public static class SchemaAnalyzer
    {
        /// <summary>
        /// Bits combine with OR; the flag-driven CompareSchema consults e_CheckForNull and
        /// e_CheckForRemaining.
        /// </summary>
        [Flags]
        public enum ValidationFlags
        {
            e_None = 0x00000000,
            e_CheckForNull = 0x00000001,
            e_CheckForRemaining = 0x00000002,
            e_ThrowWarning = 0x00000004,
            e_ThrowError = 0x00000008,
            e_DoNotCheckNames = 0x00000010,
        }

        public static ValidationResult CompareSchema(DataSchemaItem sourceSchema, 
                                                   DataSchemaItem targetSchema,
                                                   ValidationFlags verifyFlag,
                                                   out DataSchemaItem mergedSchema)
        {
            var returnVal = ValidationResult.NotValidated;

            // The merged result starts as a copy of the source, so the source tree passed in is
            // left unchanged.
            mergedSchema = sourceSchema.Copy();
            DataSchemaItem remaingSchema = null;
            // The remaining list exists only with e_CheckForRemaining; all later uses of
            // remaingSchema are behind the same check.
            if (verifyFlag.HasFlag(ValidationFlags.e_CheckForRemaining))
            {
                remaingSchema = targetSchema.Copy();
            }

            if (sourceSchema.DependentSchemaItems.Any<DataSchemaItem>())
            
            {
                for (int ic = 0; ic < sourceSchema.DependentSchemaItems.Count<DataSchemaItem>(); ic++)
                {
                    // A lookup that throws, such as Single finding two target children with the
                    // same ColumnName, is caught below and that source child is skipped with no
                    // flag set.
                    try
                    {
                        if (targetSchema.DependentSchemaItems.Any<DataSchemaItem>(schema => sourceSchema.DependentSchemaItems[ic].ColumnName == schema.ColumnName))
                        {
                            var targetSchemaItem = targetSchema.DependentSchemaItems.Single<DataSchemaItem>(schema => sourceSchema.DependentSchemaItems[ic].ColumnName == schema.ColumnName);
                            DataSchemaItem mergedSubSchema;
                            // Recursion validates the pair; its flags are added to the merged
                            // child and the merged child's children are replaced with those the
                            // recursive call produced.
                            var childResult = CompareSchema(sourceSchema.DependentSchemaItems[ic], targetSchemaItem, verifyFlag, out mergedSubSchema);
                            mergedSchema.DependentSchemaItems[ic].ValidationState |= childResult;
                            mergedSchema.DependentSchemaItems[ic].DependentSchemaItems.Clear();
                            mergedSchema.DependentSchemaItems[ic].DependentSchemaItems.AddRange(mergedSubSchema.DependentSchemaItems);
                            if (verifyFlag.HasFlag(ValidationFlags.e_CheckForRemaining))
                            {
                                // A child that picked up extra target columns is replaced by the
                                // whole merged sub-schema copy, so those appended columns stay in
                                // the result.
                                if (childResult.HasFlag(ValidationResult.ContainsRemaining))
                                {
                                    mergedSchema.DependentSchemaItems[ic] = mergedSubSchema.Copy();
                                }
                                // Matched children are removed from the remaining list, so after
                                // the loop it holds only target columns absent from the source.
                                if (!childResult.HasFlag(ValidationResult.Remaining))
                                {
                                    remaingSchema.DependentSchemaItems.Remove(remaingSchema.DependentSchemaItems.Single<DataSchemaItem>(x => x.ColumnName == sourceSchema.DependentSchemaItems[ic].ColumnName));
                                }
                            }
                            if (verifyFlag.HasFlag(ValidationFlags.e_CheckForNull) &&
                                childResult.HasFlag(ValidationResult.NotFound))
                            { 
                                mergedSchema.DependentSchemaItems[ic].DependentSchemaItems.Clear();
                                mergedSchema.DependentSchemaItems[ic].DependentSchemaItems.AddRange(mergedSubSchema.DependentSchemaItems);
                                mergedSchema.ValidationState |= ValidationResult.ContainsNotFound;
                                // HasFlag has just confirmed NotFound is set, so XOR clears it:
                                // the parent records ContainsNotFound instead of being marked
                                // NotFound itself.
                                childResult = childResult ^ ValidationResult.NotFound;
                            }
                            returnVal = returnVal | childResult;
                            mergedSchema.ValidationState |= returnVal;
                            continue;
                        }
                        else if (verifyFlag.HasFlag(ValidationFlags.e_CheckForNull))
                        {
                            // A source column missing from the target is flagged only under
                            // e_CheckForNull; without that flag it adds nothing to the result.
                            returnVal = returnVal | ValidationResult.Warning;
                            returnVal = returnVal | ValidationResult.ContainsNotFound;
                            mergedSchema.DependentSchemaItems[ic].ValidationState |= ValidationResult.NotFound;
                        }
                    }
                    catch (Exception)
                    {
                        //Return no Match
                        continue;
                    }
                }
            }

            // Leftover target columns raise Warning and ContainsRemaining and are appended to the
            // merged tree marked Remaining.
            if (verifyFlag.HasFlag(ValidationFlags.e_CheckForRemaining))
            {
                if (remaingSchema.DependentSchemaItems.Count > 0)
                {
                    returnVal = returnVal | ValidationResult.Warning;
                    returnVal = returnVal | ValidationResult.ContainsRemaining;
                    mergedSchema.ValidationState |= returnVal;
                    foreach (var item in remaingSchema.DependentSchemaItems)
                    {
                        item.ValidationState |= ValidationResult.Remaining;
                        mergedSchema.DependentSchemaItems.Add(item.Copy());
                    }
                }
                else { remaingSchema = null; }
            }

            
            if (sourceSchema.ColumnName != targetSchema.ColumnName)
            {
                returnVal = returnVal | ValidationResult.Warning;
            }
            // Only the part before '(' is compared, so "varchar(50)" and "varchar(20)" both yield
            // "varchar"; a length difference is caught by the separate Length check.
            var sourceType = sourceSchema.TypeName.Split('(').First();
            var targetType = targetSchema.TypeName.Split('(').First();
            if (!ValidatedSchemaValue.CheckTypeParity(sourceType, targetType))
            {
                returnVal = returnVal | ValidationResult.DifferentType;
                returnVal = returnVal | ValidationResult.Warning;
            }

            if(sourceSchema.Length != targetSchema.Length)
            {
                returnVal = returnVal | ValidationResult.DifferentLength;
                returnVal = returnVal | ValidationResult.Warning;
            }
            // A result still equal to zero after all checks becomes Valid.
            if (returnVal == 0)
            {
                returnVal = returnVal | ValidationResult.Valid;
            }
            // Any combined value above 1 as an integer has the Valid bit removed.
            if ((int)returnVal > 1)
            {
                returnVal = returnVal & ~ValidationResult.Valid;
            }
            // Assigning here replaces the state OR-ed into mergedSchema during the loop with the
            // final combined flags.
            mergedSchema.ValidationState = returnVal;
            return returnVal;
        }


        /// <summary>
        /// Builds a comparison node holding both items by reference, with one child node per source
        /// child and per unmatched target child; either argument may be null.
        /// </summary>
        public static ValidatedSchemaValue CompareSchema(DataSchemaItem sourceSchema, DataSchemaItem targetSchema)
        {
            var returnVal = new ValidatedSchemaValue();
            DataSchemaItem remaingSchema = null;

            returnVal.SourceValueInfo = sourceSchema;
            returnVal.TargetValueInfo = targetSchema;

            // Copying the target lets matched children be removed without changing the caller's
            // target tree.
            if (targetSchema != null)
            {
                remaingSchema = targetSchema.Copy();
            }

            if (sourceSchema != null && sourceSchema.DependentSchemaItems.Any<DataSchemaItem>())
            {
                for (int ic = 0; ic < sourceSchema.DependentSchemaItems.Count<DataSchemaItem>(); ic++)
                {
                    try
                    {
                        if (targetSchema != null)
                        {
                            if (targetSchema.DependentSchemaItems.Any<DataSchemaItem>(schema => sourceSchema.DependentSchemaItems[ic].ColumnName == schema.ColumnName))
                            {
                                // Single throws when several target children share the name; the
                                // catch then skips this source child.
                                var targetSchemaItem = targetSchema.DependentSchemaItems.Single<DataSchemaItem>(schema => sourceSchema.DependentSchemaItems[ic].ColumnName == schema.ColumnName);
                                var schemaResult = CompareSchema(sourceSchema.DependentSchemaItems[ic], targetSchemaItem);
                                returnVal.DependentSchemaValues.Add(schemaResult);
                                remaingSchema?.DependentSchemaItems.Remove(remaingSchema?.DependentSchemaItems.Single(x => x.ColumnName == sourceSchema.DependentSchemaItems[ic].ColumnName));
                            }
                            else
                            {
                                // A source child with no target match gets a node whose target is
                                // null.
                                returnVal.DependentSchemaValues.Add(new ValidatedSchemaValue(sourceSchema.DependentSchemaItems[ic], null));
                            }
                        }
                        else
                        {
                            returnVal.DependentSchemaValues.Add(new ValidatedSchemaValue(sourceSchema.DependentSchemaItems[ic], null));
                        }
                    }
                    catch (Exception)
                    {
                        //Return no Match
                        continue;
                    }
                }
            }
            // Each leftover target child becomes a node with a null source; in that recursive call
            // every child of the item is unmatched, so the whole subtree is also paired with null
            // sources.
            if (remaingSchema?.DependentSchemaItems.Count>0)
            {
                foreach (var item in remaingSchema.DependentSchemaItems)
                {
                    var itemResult = CompareSchema(null, item);
                    returnVal.DependentSchemaValues.Add(itemResult);
                }
            }

            return returnVal;
        }
    }
}
