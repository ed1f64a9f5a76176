/*
 * Declares a prompt response model class that has no members.
 */
namespace PeltaVel.AI.Models;

public class LlmPromptResponse
{
}
