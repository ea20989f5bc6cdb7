// The host: plays Unity's part for the game. It builds the game scene the way its inspector wires
// GameController, delivers frames, button presses and physics contacts from typed commands, and
// prints what changed on the screen after each.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public static class Host
{
    /// <summary>
    /// The last printed snapshot, keyed by object name or by name plus " text", " fill", "
    /// indicator" or " angle". PrintChanges compares each new snapshot with it, so the first print
    /// lists every key that has a non-empty value.
    /// </summary>
    static Dictionary<string, string> screen = new Dictionary<string, string>();

    public static void Main(string[] args)
    {
        Begin(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        string line;
        // The loop ends either at the end of input (ReadLine returns null) or when Run returns
        // false, which only the "quit" command does.
        while ((line = Console.ReadLine()) != null && Run(line)) { }
        // Input that ends without "quit" still gets a quit, so OnApplicationQuit runs on either
        // path.
        if (line == null)
            Run("quit");
    }

    // As the level-selection screen would: the preferences, then the scene and its first frame.
    public static void Begin(string enviroment, int level)
    {
        // The preferences are written before the scene loads because the scene's scripts read them
        // while it is built and started.
        PlayerPrefs.SetString("Enviroment", enviroment);
        PlayerPrefs.SetInt("CurrentLevel", level);
        ConsoliAds.Instance.rateUsURL = "market://details?id=com.example.carstunts";
        // The builder must be installed before LoadScene, which calls it at once with the scene
        // name.
        SceneManager.sceneBuilder = BuildScene;
        SceneManager.LoadScene(enviroment);
        // A zero-length frame sends Start and Update to the new objects without advancing game
        // time, so the first printout shows the level's opening state.
        Engine.Frame(0);
        PrintChanges();
    }

    // Returns false once the player quits.
    public static bool Run(string command)
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // CarController.instance is set only by a car's Awake, so Run needs a loaded level with a
        // car in it.
        GameObject car = CarController.instance.gameObject;
        Collision ground = new Collision { gameObject = GameObject.FindGameObjectWithTag("Ground") };
        switch (words.Length == 0 ? "" : words[0])
        {
            case "":
                return true;
            case "wait":
                // Seconds become whole 60 fps frames: "wait 1.5" gives 90 frames of 1/60 s each,
                // and a wait shorter than half a frame rounds to 0 frames and advances nothing.
                for (int frames = (int)Math.Round(float.Parse(words[1]) * 60); frames > 0; frames--)
                    Engine.Frame(1 / 60f);
                break;
            case "takeoff":
                car.SendMessage("OnCollisionExit", ground);
                break;
            case "land":
                // The spin is zeroed before the contact is reported, so the car keeps the angle it
                // lands at in later frames.
                car.GetComponent<Rigidbody>().angularVelocity = new Vector3();
                car.SendMessage("OnCollisionEnter", ground);
                break;
            case "coin":
            case "finish":
                string tag = words[0] == "coin" ? "Coin" : "Finish";
                // A new tagged scene object carrying a Collider is made for each command, so two
                // "coin" commands are two separate coins. It also appears in the next printout as
                // "Coin: shown" or "Finish: shown".
                car.SendMessage("OnTriggerEnter", new GameObject(tag) { tag = tag }.AddComponent<Collider>());
                break;
            case "quit":
                // Find returns null when no active GameController exists, as after the menu scene
                // loads, hence the null-conditional call.
                GameObject.Find("GameController")?.SendMessage("OnApplicationQuit");
                return false;
            default:
                // Any other word must name a public, parameterless, void method declared on or
                // inherited by GameController, for example "OnPause". Coroutine methods that
                // return IEnumerator are rejected here and reported as unknown.
                MethodInfo handler = typeof(GameController).GetMethod(words[0], Type.EmptyTypes);
                if (handler == null || handler.ReturnType != typeof(void))
                    Console.WriteLine("unknown command: " + command);
                else
                    handler.Invoke(GameController.instance, null);
                break;
        }
        PrintChanges();
        return true;
    }

    static void BuildScene(string sceneName)
    {
        // The menu scene is built empty, so after returning to the menu the scene holds no
        // objects.
        if (sceneName == "Selection_Scene")
            return;

        GameObject controllerObject = new GameObject("GameController");
        controllerObject.AddComponent<AudioSource>();
        GameController controller = controllerObject.AddComponent<GameController>();
        // Each public field declared on GameController itself gets a value chosen by its type or
        // name, as the inspector would wire it.
        foreach (FieldInfo field in typeof(GameController).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            object value;
            if (field.FieldType == typeof(AudioClip))
            {
                // Each clip is named after its field, so PlayOneShot prints the field name, such
                // as "AudioSource: coinCollect".
                value = new AudioClip { name = field.Name };
            }
            else if (field.FieldType == typeof(GameObject[]))
            {
                value = CarPrefabs(field.Name);
            }
            else if (field.Name == "bigExplosion")
            {
                // bigExplosion is a prefab kept out of the scene, so only its Instantiate copies,
                // named "bigExplosion(Clone)", are ever shown.
                value = new GameObject(field.Name, true);
            }
            else
            {
                GameObject obj = new GameObject(field.Name);
                // airtime and flip stay shown and get an Animator below; their In and Out bools
                // are what PrintChanges reports for them.
                bool indicator = field.Name == "airtime" || field.Name == "flip";
                // The panels start hidden.
                obj.SetActive(field.FieldType != typeof(GameObject) || indicator || field.Name == "uiButtons");
                if (field.FieldType == typeof(Text))
                    value = obj.AddComponent<Text>();
                else if (field.FieldType == typeof(Image))
                    value = obj.AddComponent<Image>();
                else
                    value = obj;
                if (indicator)
                    obj.AddComponent<Animator>();
            }
            field.SetValue(controller, value);
        }
        // The car looks these two up at run time, one by the name "EngineSound" and the other by
        // the tag "Ground".
        new GameObject("EngineSound");
        new GameObject("Ground") { tag = "Ground" };
    }

    static GameObject[] CarPrefabs(string arrayName)
    {
        // Ten prefabs per array, so level indices 0 to 9 resolve; the tests go up to level 9.
        GameObject[] cars = new GameObject[10];
        for (int i = 0; i < cars.Length; i++)
        {
            // Prefabs are kept out of the scene and are tagged Player. Their Rigidbody and
            // CarController are copied into each clone, and the clone's name gets "(Clone)"
            // appended.
            cars[i] = new GameObject(arrayName + " " + i, true) { tag = "Player" };
            cars[i].AddComponent<Rigidbody>();
            cars[i].AddComponent<CarController>();
        }
        return cars;
    }

    static void PrintChanges()
    {
        Dictionary<string, string> now = new Dictionary<string, string>();
        // Every scene object is read, hidden ones too, so hiding an object prints "hidden" rather
        // than "removed". Two objects with the same name share keys, and the later one in the
        // scene wins.
        foreach (GameObject obj in Engine.scene)
        {
            now[obj.name] = obj.activeSelf ? "shown" : "hidden";
            Text text = obj.GetComponent<Text>();
            if (text != null)
                now[obj.name + " text"] = text.text ?? "";
            Image image = obj.GetComponent<Image>();
            if (image != null)
                now[obj.name + " fill"] = image.fillAmount.ToString("0.0");
            Animator animator = obj.GetComponent<Animator>();
            // In is checked first, so In and Out both true shows "In", and neither true gives "".
            if (animator != null)
                now[obj.name + " indicator"] = animator.GetBool("In") ? "In" : animator.GetBool("Out") ? "Out" : "";
            // Only cars carry the Player tag; their z angle is printed rounded to whole degrees.
            if (obj.tag == "Player")
                now[obj.name + " angle"] = obj.transform.eulerAngles.z.ToString("0");
        }
        // A new key is compared with "", so a new text that is null or empty prints nothing.
        foreach (KeyValuePair<string, string> item in now)
            if (screen.GetValueOrDefault(item.Key, "") != item.Value)
                Console.WriteLine(item.Key + ": " + item.Value);
        // Keys present before but gone now are printed as removed. For example, a coin shows as
        // "Coin: shown" after the "coin" command, then as "Coin: removed" once a later frame has
        // destroyed it.
        foreach (string key in screen.Keys)
            if (!now.ContainsKey(key))
                Console.WriteLine(key + ": removed");
        // The new snapshot replaces the old one wholesale, so each print shows only what changed
        // since the previous print.
        screen = now;
    }
}
