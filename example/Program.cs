/*
 * Drives a Manager by hand for six frames and prints what each routine does. Four routines run: a
 * walk that nests a counter, a door held by a Frame condition, a menu counter on the pause-menu
 * layer, and a music counter stopped at frame 4. Each frame sets the menu layer's pause for frames
 * 2 and 3, then calls Tick once.
 */
using System;
using System.Collections;
using Coroutines;

var manager = new Manager("example");
int frame = 0;

manager.StartCoroutine(Walk(), id => Console.WriteLine("  walk finished"));
// The lambda captures the loop variable frame, so each Tick sees the current frame and the door
// opens once frame reaches 3.
manager.StartCoroutine(WaitFor(new Frame(() => frame >= 3)));
manager.StartCoroutine(Count("menu", 2), null, CoroutineLayer.PauseMenu);
ICoroutineID music = manager.StartCoroutine(Count("music", 9), id => Console.WriteLine("  music stopped"));

for (frame = 1; frame <= 6; ++frame)
{
    Console.WriteLine("frame " + frame);
    manager.SetPause(CoroutineLayer.PauseMenu, frame == 2 || frame == 3);
    if (manager.GetPause(CoroutineLayer.PauseMenu))
    {
        Console.WriteLine("  (menu layer paused)");
    }
    if (frame == 4)
    {
        music.Stop();
    }
    manager.Tick();
}

IEnumerator Walk()
{
    Console.WriteLine("  walk: start");
    yield return Count("step", 2);
    Console.WriteLine("  walk: arrived");
}

IEnumerator WaitFor(IYieldAction condition)
{
    Console.WriteLine("  door: waiting for frame 3");
    yield return condition;
    Console.WriteLine("  door: opens");
}

IEnumerator Count(string name, int times)
{
    for (int i = 1; i <= times; ++i)
    {
        Console.WriteLine("  " + name + " " + i);
        yield return null;
    }
}

/// <summary>
/// Lets a routine go on once the given condition holds.
/// </summary>
class Frame : IYieldAction
{
    private readonly Func<bool> condition;

    public Frame(Func<bool> condition)
    {
        this.condition = condition;
    }

    public bool ContinueExecute()
    {
        return condition();
    }
}
