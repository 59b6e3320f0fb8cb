namespace TF6420DBSrv.DBTypeDefinition
{
	// Wird von der Funktion GetTableSchema tableName verwendet, um anzugeben,
	// ob nur das Tabellenschema ermittelt werden soll oder auch das Zielschema zum schreiben ermittelt werden soll
	public enum GetTableSchemaMode
	{
		/// <summary>
		/// Standard is 0, so it is the default value of this enum.
		/// </summary>
		Standard = 0,
		WriteStruct
	}

    public enum DocumentDbQueryType
    {
        /// <summary>
        /// Numbering starts at 1, so a zero value matches no query type.
        /// </summary>
        InsertOne = 1,
        InsertMany = 2,
        UpdateOne = 3,
        UpdateMany = 4,
        Find = 5,
        Aggregation = 6,
        DeleteOne = 7,
        DeleteMany = 8,
        CreateCollection = 9,
        DropCollection = 10
    }
}
