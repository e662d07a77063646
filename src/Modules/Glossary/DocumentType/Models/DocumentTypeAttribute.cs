/*
 * Document type attribute kinds, numbered Int = 0 to Constant = 4.
 */
namespace Sakura.Modules.Glossary.DocumentType.Models
{
	public enum DocumentTypeAttribute
	{
		Int = 0,
		String,
		Glossary,
		Date,
		Constant
	}
}
