/*
 * Completion types for a native open or save panel; the trampoline form also receives the native
 * block pointer.
 */
namespace Core.CoreOS.FileAPI
{
	delegate void OpenSaveFileCompletionHandlerTrampolineDelegate(global::System.IntPtr block, NSFileHandlingResult result);

	delegate void OpenSaveFileCompletionHandler(NSFileHandlingResult result);

	enum NSFileHandlingResult
	{
		NSFileHandlingPanelCancelButton,
		NSFileHandlingPanelOKButton
	}
}
