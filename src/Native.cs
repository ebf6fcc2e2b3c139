using System.Runtime.InteropServices;
namespace BeetleballRocketCars;

/// <summary>
/// The native simulator's C ABI. Every function returns 0 on success and non-zero with
/// rc_last_error() set on failure, except rc_ball_touch and rc_last_error. All arguments are
/// blittable, so calls pin or copy without marshalling.
/// </summary>
internal static class Native
{
    const string Library = "BeetleballRocketSim";
    static IntPtr library;
    static bool resolving;

    /// <summary>
    /// Loads exactly the given file, never a copy found on the search path, and routes this
    /// assembly's imports of the library to it. A missing or unloadable file throws, so the mod
    /// faults with the reason in its menu.
    /// </summary>
    internal static void Load(string path)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException("The native RocketSim library is missing: " + path, path);
        // Loading the same file again returns the same handle; imports already bound keep the
        // first handle, so the old one is never freed.
        library = NativeLibrary.Load(path);
        if (resolving) return;
        // An assembly accepts only one resolver, so it is set once and reads the current handle.
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly,
            (name, _, _) => name == Library ? library : IntPtr.Zero);
        resolving = true;
    }

    internal static void Check(int code)
    {
        if (code != 0)
            throw new InvalidOperationException("RocketSim: " + (Marshal.PtrToStringAnsi(rc_last_error()) ?? "error " + code));
    }

    [DllImport(Library)] internal static extern IntPtr rc_last_error();
    [DllImport(Library)] internal static extern int rc_world_create(out IntPtr world);
    [DllImport(Library)] internal static extern int rc_world_destroy(IntPtr world);
    [DllImport(Library)] internal static extern int rc_world_step(IntPtr world, int ticks, int unlimitedBoost);
    [DllImport(Library)] internal static extern int rc_mesh_add(IntPtr world, F3[] vertices, int vertexCount, int[] indices, int indexCount);
    [DllImport(Library)] internal static extern int rc_config(int preset, out CarConfig config);
    [DllImport(Library)] internal static extern int rc_car_add(IntPtr world, int preset, int team, CarState state, out int id);
    [DllImport(Library)] internal static extern int rc_car_remove(IntPtr world, int id);
    [DllImport(Library)] internal static extern int rc_car_input(IntPtr world, int id, Controls controls);
    [DllImport(Library)] internal static extern int rc_car_state(IntPtr world, int id, out CarState state);
    [DllImport(Library)] internal static extern int rc_car_reconcile(IntPtr world, int id, CarState state, ulong tick);
    [DllImport(Library)] internal static extern int rc_car_reset(IntPtr world, int id, CarState state);
    [DllImport(Library)] internal static extern int rc_car_correct(IntPtr world, int id, CarState state);
    [DllImport(Library)] internal static extern int rc_pad_add(IntPtr world, F3 position, int large);
    [DllImport(Library)] internal static extern int rc_pad_clear(IntPtr world);
    [DllImport(Library)] internal static extern int rc_pad_count(IntPtr world, out int count);
    [DllImport(Library)] internal static extern int rc_pad_get(IntPtr world, int index, out PadState pad);
    [DllImport(Library)] internal static extern int rc_pad_set(IntPtr world, int index, PadState pad);
    [DllImport(Library)] internal static extern int rc_ball_set(IntPtr world, ulong id, Body body, float radius);
    [DllImport(Library)] internal static extern int rc_ball_get(IntPtr world, ulong id, out Body body);
    [DllImport(Library)] internal static extern int rc_ball_remove(IntPtr world, ulong id);
    [DllImport(Library)] internal static extern int rc_ball_delta(IntPtr world, ulong id, out F3 force, out F3 torque);
    [DllImport(Library)] internal static extern int rc_ball_touch(IntPtr world, ulong id);
    [DllImport(Library)] internal static extern int rc_actor_set(IntPtr world, ulong id, Body pose, ActorShape[] shapes, int count,
        float mass, F3 angularFree, F3 linearFree);
    [DllImport(Library)] internal static extern int rc_actor_remove(IntPtr world, ulong id);
    [DllImport(Library)] internal static extern int rc_actor_delta(IntPtr world, ulong id, out F3 force, out F3 torque);
}
