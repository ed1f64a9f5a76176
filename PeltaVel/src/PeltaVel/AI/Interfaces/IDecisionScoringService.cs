/*
 * Declares a class in the AI interfaces namespace that has no members.
 */
using PeltaVel.AI.Models;

namespace PeltaVel.AI.Interfaces;

public class IDecisionScoringService
{
}
