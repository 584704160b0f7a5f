namespace QuaneVo.Api.CloudStorage
{
	/// <summary>
	/// src path type
	/// </summary>
	public enum CloudStoragePathType
	{
		/// <summary>
		/// default -- use the file name as given
		/// </summary>
		None,
		/// <summary>
		/// store temp file in pageInfo.SetupData.TempPath and just use temp file name
		/// </summary>
		TempPath,
		/// <summary>
		/// store temp file in pageInfo.SetupData.TempUrlPath and just use temp file name
		/// </summary>
		TempUrlPath
	}
}
