/*
 * Outcomes of one translation attempt and, for failures, the reason it failed.
 */
namespace ValheimModsFrench
{
	public enum TranslationCompletion
	{
		Ignored,
		Translated,
		AlreadyTranslated,
		Skipped,
		RetryScheduled
	}

	public enum TranslationFailureKind
	{
		None,
		AlreadyTranslated,
		NotTranslatable,
		Unavailable,
		AccessDenied,
		Transient,
		InvalidResponse
	}
}
