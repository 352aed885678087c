/*
 * Holds one hit: its key, skill, amount, target and critical flag.
 */
namespace Weltaria.Live;
sealed record Hit(string Key, string Skill, double Amount, bool Critical, string Target);
