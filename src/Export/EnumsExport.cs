/*
 * Enumerations for group tree nodes, PDF form fields and RTF field data, plus IExporter, which
 * processes executed cells as a whole or for one section.
 */
using System.Collections.Generic;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ExpressView;

namespace QuaneVo.Api.Export
{
	public enum GroupTreeNodeStatus
	{
		RootNode,
		BranchNode,
		LeafNode,
		Error
	}

	public enum PdfFieldType
	{
		Text,
		ComboBox,
		List,
		Checkbox,
		RadioButton,
		Signature
	}

	public enum RtfFieldDataType
	{
		FillIn,
		KeepContent,
		RepeatContent
	}

	public interface IExporter
	{
		void Process(ExecuteCellCollection cells);
		void Process(ExecuteCellCollection cells, Section section);
	}
}
