/*
 * Callback shape: prompt, instructions and optional image in, result returned through applyResult.
 */
namespace ImageSystem.Document.Transformations;

public delegate void OpenAiPromptDocument(string prompt, string systemInstructions, byte[] referenceImageBytes, Action<string> applyResult);
