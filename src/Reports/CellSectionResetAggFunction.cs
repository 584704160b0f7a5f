using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// Aggregate that starts again each time the section holding its cell has been written, so it
	/// covers one group instance at a time.
	/// </summary>
	public class CellSectionResetAggFunction : CellAggFunction
	{
		/// <summary>
		/// Creates the aggregate of the method, replaced in formula text by the token.
		/// </summary>
		public CellSectionResetAggFunction(PageInfo pageInfo, string name, string token, CellAggMethod method, string cellTextFragment)
			: base(pageInfo, name, token, method, cellTextFragment)
		{
		}

		/// <summary>
		/// Called when the section has been written: clears the aggregate for the next instance.
		/// </summary>
		public void SectionBreak()
		{
			ClearAggregate();
		}
	}
}
