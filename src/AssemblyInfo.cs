using BeetleballRocketCars;
using MelonLoader;

// MelonLoader finds a mod's MelonMod type only through this attribute; "landavan" is also the
// prefix of the mod's menu ids.
[assembly: MelonInfo(typeof(RocketCarsMod), "Rocket Cars", "1.0.0", "landavan")]
