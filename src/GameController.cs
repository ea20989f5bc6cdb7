/*
 * Runs one race level. On start it reads the saved environment and level index from PlayerPrefs,
 * spawns the matching level prefab and finds the car tagged Player. Each frame it counts down a
 * 240-second clock and shows it. While CarController reports the car airborne, it also adds up
 * airtime and applies lean torque. OnLevelComplete and OnLevelFail are coroutines that score the
 * run once, add it to the saved NetWorth, count the total up on screen, then show an interstitial
 * and the result buttons. Rate-us, pause, restart, next-level and scene-loading handlers share the
 * PlayerPrefs keys that Start reads.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Advertisements;

public class GameController : MonoBehaviour
{
    /// <summary>
    /// Assigned in Start, so code that reads it earlier sees whatever the last assignment left, or
    /// null.
    /// </summary>
    public static GameController instance;
    public GameObject mainCamera;
    public GameObject bigExplosion;
    public GameObject levelComplete;
    public GameObject levelFailed;
    public GameObject loadingPanel;
    public GameObject rateUsPanel;
    public GameObject pausePanel;

    public GameObject levelCompleteButtons;
    public GameObject levelFailButtons;

    public Image slider;
    public GameObject uiButtons;

    public GameObject airtime;
    public GameObject flip;
    public Text timeText;
    public Text airtimeValue;
    public Text flipValue;
    public Text coinsText;
    public Text airTimeText;
    public Text stuntText;
    public Text bonusText;
    public Text totalPointsText;

    public Text failCoinsText;
    public Text failAirTimeText;
    public Text failStuntText;
    public Text failBonusText;
    public Text failTotalPointsText;

    /// <summary>
    /// Prefab sets indexed by the saved CurrentLevel. Start uses CityLevels for "City_Scene",
    /// OceanLevels for "Airport_Scene" and DesertLevels for "Seaport_Scene".
    /// </summary>
    public GameObject[] CityLevels;
    public GameObject[] OceanLevels;
    public GameObject[] DesertLevels;

    public AudioClip coinCollect;
    public AudioClip carCrash;
    public AudioClip carDestoy;
    public AudioClip woodenBoxDestroy;
    public AudioClip claping;
    public AudioClip goodJob;

    /// <summary>
    /// Set and cleared by the lean button pointer handlers. If both are held, forward wins because
    /// Update checks it first.
    /// </summary>
    private bool leanForward;
    private bool leanBackward;
    private bool playerDead;
    private bool isFailed;

    private int currentLevel;
    private int noOfGamesPlayed;
    private int totalPoints;
    /// <summary>
    /// The total currently shown by the score counters. It starts at 0 in each loaded scene, so
    /// each count-up runs from 0.
    /// </summary>
    private int score;

    public GameObject levelStart;
    public GameObject levelFinish;
    public GameObject failed;

    private float time;
    private float currentAirTime;
    private float totalAirTime;
    private float minutes;
    private float seconds;
    /// <summary>
    /// speed scales the lean torque, duration is the length in seconds of the score count-up, and
    /// timeLeft is the level clock in seconds, where 240 shows as 4:00.
    /// </summary>
    private float speed = 7000f;
    private float duration = 0.5f;
    private float timeLeft = 240;

    private string currentEnviroment;

    private Rigidbody rb;
    private GameObject playerCar;
    private AsyncOperation async;
    private AudioSource audioSource;
    private Animator airtimeAnimator;
    private Animator flipAnimator;

    void Start()
    {
        if (!PlayerPrefs.HasKey("NoOfGamesPlayed"))
        {
            PlayerPrefs.SetInt("NoOfGamesPlayed", 0);
        }
        instance = this;
        currentEnviroment = PlayerPrefs.GetString("Enviroment");

        if (!PlayerPrefs.HasKey("CurrentLevel"))
        {
            PlayerPrefs.SetInt("CurrentLevel", 0);
        }

        // Used directly as an index into the chosen prefab array, so it must lie within that
        // array's bounds.
        currentLevel = PlayerPrefs.GetInt("CurrentLevel");

        // The Player lookup below needs the spawned level, or the scene itself, to contain an
        // object tagged Player.
        switch (currentEnviroment)
        {
            case "City_Scene":
                Instantiate(CityLevels[currentLevel], CityLevels[currentLevel].transform.position, CityLevels[currentLevel].transform.rotation);
                break;
            case "Airport_Scene":
                Instantiate(OceanLevels[currentLevel], OceanLevels[currentLevel].transform.position, OceanLevels[currentLevel].transform.rotation);
                break;
            case "Seaport_Scene":
                Instantiate(DesertLevels[currentLevel], DesertLevels[currentLevel].transform.position, DesertLevels[currentLevel].transform.rotation);
                break;
        }

        playerCar = GameObject.FindGameObjectWithTag("Player");
        mainCamera.SetActive(true);

        rb = playerCar.GetComponent<Rigidbody>();
        audioSource = GetComponent<AudioSource>();
        airtimeAnimator = airtime.GetComponent<Animator>();
        flipAnimator = flip.GetComponent<Animator>();
    }

    void Update()
    {
        // playerDead follows CarController until OnLevelFail or OnLevelComplete sets it, and then
        // stays set.
        if (!playerDead)
            playerDead = CarController.instance.IsPlayerDead();

        if (levelComplete == null)
        {
            return;
        }
        
        // Example: at timeLeft 125.3, minutes is 2 and seconds is 5.3, shown as "2:05". While
        // paused, timeScale is 0, so deltaTime is 0 and the clock stops.
        timeLeft -= Time.deltaTime;
        minutes = Mathf.Floor(timeLeft / 60);
        seconds = timeLeft % 60;

        // A value such as 59.7 would round to "60" under the {1:00} format, so it is held at 59.
        if (seconds > 59)
        {
            seconds = 59;
        }

        // minutes goes negative as soon as timeLeft drops below 0, e.g. -0.1 floors to -1. The
        // first OnLevelFail run sets playerDead, so the coroutines started on later frames do
        // nothing.
        if (minutes < 0)
        {
            StartCoroutine(OnLevelFail());
            minutes = 0;
            seconds = 0;
        }


        // The clock text is written as soon as the coroutine starts; the wait that follows it
        // delays nothing here.
        StartCoroutine(updateCoroutine());

        if (CarController.instance.GetIsAirborne() && !playerDead)
        {
            // Adds this frame's duration to the current jump, in seconds.
            AirtimeValue(Time.deltaTime);

            if (leanForward)
            {
                // Torque about z, scaled by speed and frame time. For a 0.02 s frame this gives
                // 120 × 7000 × 0.02 = 16800.
                rb.AddTorque(new Vector3(0, 0, 120) * speed * Time.deltaTime);
            }
            else if (leanBackward)
            {
                rb.AddTorque(new Vector3(0, 0, -120) * speed * Time.deltaTime);
            }
        }
        else if (CarController.instance.GetWasAirborne() || playerDead)
        {
            totalAirTime += currentAirTime;
            currentAirTime = 0;
        }

    }

    public void OnLeanForwardPointerDown()
    {
        if (!leanForward)
            leanForward = true;
    }
    public void OnLeanForwardPointerUp()
    {
        if (leanForward)
            leanForward = false;
    }

    public void OnLeanBackwardPointerDown()
    {
        if (!leanBackward)
            leanBackward = true;
    }

    public void OnLeanBackwardPointerUp()
    {
        if (leanBackward)
            leanBackward = false;
    }

    /// <summary>
    /// Names other than Coin, Crash, Destroy and BoxDestroy play nothing.
    /// </summary>
    public void PlaySoundEffect(string name)
    {
        switch (name)
        {
            case "Coin":
                audioSource.PlayOneShot(coinCollect);
                break;
            case "Crash":
                audioSource.PlayOneShot(carCrash);
                break;
            case "Destroy":
                audioSource.PlayOneShot(carDestoy);
                break;
            case "BoxDestroy":
                audioSource.PlayOneShot(woodenBoxDestroy);
                break;
        }
    }

    public void ShowLevelCompleteButtons()
    {
        levelCompleteButtons.SetActive(true);
    }

    public void ShowLevelFailButtons()
    {
        levelFailButtons.SetActive(true);
    }

    public void SetExplosion(Vector3 pos)
    {
        GameObject objExplosion = Instantiate(bigExplosion, pos, bigExplosion.transform.rotation);
        PlaySoundEffect("Destroy");
        // The explosion instance is removed 4 seconds after it spawns.
        Destroy(objExplosion, 4);
    }

    public float GetTotalAirtime()
    {
        return totalAirTime;
    }
    private void OnApplicationQuit()
    {
        // On quit the flag GoForLevelSelection is stored as 1.
        PlayerPrefs.SetInt("GoForLevelSelection", 1);
    }

    private void ShowRateUsPanel()
    {
        // OnLevelComplete increments this count just before calling here, so it already includes
        // the level just finished.
        noOfGamesPlayed = PlayerPrefs.GetInt("NoOfGamesPlayed");
        int isRated = PlayerPrefs.GetInt("Rated", -1);
        int isRateLater = PlayerPrefs.GetInt("RateLater", -1);
        int isNevereRate = PlayerPrefs.GetInt("NeverRate", -1);

        // The rating keys use 0 to mean the choice was made, 1 to mean it was not, and -1 when the
        // key was never set (the default given above). Before any choice, the
        // panel shows on every third completed game from the third on (3, 6, 9...).
        if (isRated == -1 && isRateLater == -1 && isNevereRate == -1)
        {
            if (noOfGamesPlayed % 3 == 0 && noOfGamesPlayed > 2)
            {
                rateUsPanel.SetActive(true);
            }
        }
        else if (isRated != 0 || isRateLater == 0)
        {
            if (isNevereRate != 0 && noOfGamesPlayed % 3 == 0)
            {
                rateUsPanel.SetActive(true);
            }
        }
    }

    public void OnRateNowClick()
    {
        // Each of the three rating handlers writes all three keys, so exactly one of them holds 0
        // and ShowRateUsPanel sees a single choice.
        Application.OpenURL(ConsoliAds.Instance.RateUsURL());
        PlayerPrefs.SetInt("Rated", 0);
        PlayerPrefs.SetInt("RateLater", 1);
        PlayerPrefs.SetInt("NeverRate", 1);
        rateUsPanel.SetActive(false);
    }

    public void OnRateLaterClick()
    {
        PlayerPrefs.SetInt("RateLater", 0);
        PlayerPrefs.SetInt("Rated", 1);
        PlayerPrefs.SetInt("NeverRate", 1);
        rateUsPanel.SetActive(false);
    }

    public void OnRateNeverClick()
    {
        PlayerPrefs.SetInt("NeverRate", 0);
        PlayerPrefs.SetInt("RateLater", 1);
        PlayerPrefs.SetInt("Rated", 1);
        rateUsPanel.SetActive(false);
    }

    public void OnRestart()
    {
        StartCoroutine(LoadNextScene(currentEnviroment));
    }

    public void OnMainMenu()
    {
        StartCoroutine(LoadNextScene("Selection_Scene"));
    }

    public void OnNext()
    {
        // Stops at 9, so once the level index is 9, Next reloads that same level.
        if (currentLevel < 9)
            currentLevel++;

        switch (currentEnviroment)
        {
            case "City_Scene":
                // The per-environment key records progress for that environment. CurrentLevel is
                // what Start reads after the reload.
                PlayerPrefs.SetInt("CityLevels", currentLevel);
                break;
            case "Airport_Scene":
                PlayerPrefs.SetInt("OceanLevels", currentLevel);
                break;
            case "Seaport_Scene":
                PlayerPrefs.SetInt("DesertLevels", currentLevel);
                break;
        }

        PlayerPrefs.SetInt("CurrentLevel", currentLevel);
        StartCoroutine(LoadNextScene(currentEnviroment));
    }

    public void OnPause()
    {
        // GameObject.Find only returns active objects, so an active EngineSound object must exist
        // in the scene.
        GameObject.Find("EngineSound").SetActive(false);
        // A timeScale of 0 halts the clock, physics and every WaitForSeconds in the running
        // coroutines until OnResume sets it back to 1.
        Time.timeScale = 0;
        ConsoliAds.Instance.ShowInterstitial(2);
        pausePanel.SetActive(true);
    }

    public void OnResume()
    {
        pausePanel.SetActive(false);
        CarController.instance.TurnOnEngineSound();
        Time.timeScale = 1;
    }

    public void ActivateAirtime()
    {
        // In and Out are always set opposite, so only one animator transition condition is true at
        // a time.
        airtimeAnimator.SetBool("In", true);
        airtimeAnimator.SetBool("Out", false);
    }

    private void AirtimeValue(float value)
    {
        currentAirTime += value;
        // Example: 1.234 s is shown as "1.23 s".
        airtimeValue.text = currentAirTime.ToString("0.00") + " s";
    }

    public void ActivateFlip()
    {
        flipAnimator.SetBool("Out", false);
        flipAnimator.SetBool("In", true);
    }

    public void FlipValue(int value)
    {
        // Shows the flip count as, for example, "X 3".
        flipValue.text = "X " + value;
    }

    public void DeactivateAirtime()
    {
        airtimeAnimator.SetBool("Out", true);
        airtimeAnimator.SetBool("In", false);
    }

    IEnumerator updateCoroutine()
    {
        timeText.text = string.Format("{0:0}:{1:00}", minutes, seconds);
        yield return new WaitForSeconds(.2f);
    }

    public IEnumerator DeactivateFlip()
    {
        // Must be run through StartCoroutine. It hides the flip banner 1.5 s after it starts.
        yield return new WaitForSeconds(1.5f);

        flipAnimator.SetBool("In", false);
        flipAnimator.SetBool("Out", true);
    }

    public IEnumerator OnLevelStart()
    {
        // Must be run through StartCoroutine. It shows the start banner for 1.5 s.
        levelStart.SetActive(true);
        yield return new WaitForSeconds(1.5f);
        levelStart.SetActive(false);
    }

    public IEnumerator OnLevelFail()
    {
        if (!playerDead)
        {
            isFailed = true;
            playerDead = true;

            // Scored like a completion but without the 1000 bonus. Example: 8 coins, 3.7 s of
            // airtime (truncated to 3) and 2 flips give 200 + 75 + 200 = 475.
            totalPoints = 0;
            totalPoints += CarController.instance.GetTotalCoins() * 25;
            totalPoints += ((int)GetTotalAirtime()) * 25;
            totalPoints += CarController.instance.GetTotalFlips() * 100;
            PlayerPrefs.SetInt("NetWorth", PlayerPrefs.GetInt("NetWorth") + totalPoints);

            failCoinsText.text = "Coins       : " + CarController.instance.GetTotalCoins();
            failAirTimeText.text = "Airtime     : " + ((int)GetTotalAirtime()) + "sec";
            failStuntText.text = "Stunts      : X" + CarController.instance.GetTotalFlips();
            failBonusText.text = "Level Bonus : 0";
            // Shows 0 until FailScoreCounter counts up to the real total.
            failTotalPointsText.text = "Total Points: 0";

            uiButtons.SetActive(false);
            failed.SetActive(true);

            yield return new WaitForSeconds(1.5f);
            failed.SetActive(false);

            levelFailed.SetActive(true);
            StartCoroutine(FailScoreCounter(totalPoints));
           
            yield return new WaitForSeconds(3f);
            ConsoliAds.Instance.ShowInterstitial(4);
            yield return new WaitForSeconds(2f);
            ShowLevelFailButtons();

        }
    }

    public IEnumerator OnLevelComplete()
    {
        // Setting playerDead stops a second call, or a later OnLevelFail, from scoring again.
        if (!playerDead)
        {
            isFailed = false;
            playerDead = true;

            // Example: 8 coins, 3.7 s of airtime and 2 flips give 1000 + 200 + 75 + 200 = 1475,
            // and that total is added to NetWorth.
            totalPoints = 1000;
            totalPoints += CarController.instance.GetTotalCoins() * 25;
            totalPoints += ((int)GetTotalAirtime()) * 25;
            totalPoints += CarController.instance.GetTotalFlips() * 100;
            PlayerPrefs.SetInt("NetWorth", PlayerPrefs.GetInt("NetWorth") + totalPoints);

            coinsText.text = "Coins       : " + CarController.instance.GetTotalCoins();
            airTimeText.text = "Airtime     : " + ((int)GetTotalAirtime()) + "sec";
            stuntText.text = "Stunts      : X" + CarController.instance.GetTotalFlips();
            bonusText.text = "Level Bonus : 1000";
            totalPointsText.text = "Total Points: 0";

            // The games-played count only grows on completed levels, so failed runs never bring
            // the rate-us panel closer.
            PlayerPrefs.SetInt("NoOfGamesPlayed", PlayerPrefs.GetInt("NoOfGamesPlayed") + 1);
            ShowRateUsPanel();

            uiButtons.SetActive(false);

            audioSource.PlayOneShot(claping);
            yield return new WaitForSeconds(1f);
            audioSource.PlayOneShot(goodJob);
            levelFinish.SetActive(true);
            yield return new WaitForSeconds(1.5f);
     
            // Started as a separate coroutine, so the count-up runs alongside the freeze and panel
            // switch below.
            StartCoroutine(ScoreCounter(totalPoints));
  
            // Making the car kinematic stops physics from moving it while the results are shown.
            playerCar.GetComponent<Rigidbody>().isKinematic = true;
            levelFinish.SetActive(false);
            levelComplete.SetActive(true);

            yield return new WaitForSeconds(3f);
            // The interstitial appears 3 s after the results panel, and the buttons appear 2 s
            // after that.
            ConsoliAds.Instance.ShowInterstitial(3);
            yield return new WaitForSeconds(2f);
            ShowLevelCompleteButtons();
        }
    }

    IEnumerator ScoreCounter(int target)
    {
        // The count interpolates from the shown score to the target over duration. Example: 0.25 s
        // into a 0.5 s count toward 1475 from 0, progress is 0.5 and the text reads 737.
        int start = score;
        float timer = 0;
        while (timer < duration)
        {
            float progress = timer / duration;
            score = (int)Mathf.Lerp(start, target, progress);
            totalPointsText.text = "Total Points: " + score;
            yield return null;
            timer += Time.deltaTime;
        }
        // The loop exits before progress reaches 1, so the exact target is set here.
        score = target;
        totalPointsText.text = "Total Points: " + score;
    }

    IEnumerator FailScoreCounter(int target)
    {
        // Works the same way as ScoreCounter, but writes to the fail panel's total text.
        int start = score;
        float timer = 0;
        while (timer < duration)
        {
            float progress = timer / duration;
            score = (int)Mathf.Lerp(start, target, progress);
            failTotalPointsText.text = "Total Points: " + score;
            yield return null;
            timer += Time.deltaTime;
        }
        score = target;
        failTotalPointsText.text = "Total Points: " + score;
    }

    IEnumerator LoadNextScene(string sceneName)
    {
        loadingPanel.SetActive(true);

        switch (sceneName)
        {
            case "City_Scene":
                async = SceneManager.LoadSceneAsync(sceneName);
                break;
            case "Airport_Scene":
                async = SceneManager.LoadSceneAsync(sceneName);
                break;
            case "Seaport_Scene":
                async = SceneManager.LoadSceneAsync(sceneName);
                break;
            case "Selection_Scene":
                async = SceneManager.LoadSceneAsync(sceneName);
                break;
        }

        // While activation is held back, Unity stops progress at 0.9. The check below then fills
        // the bar and allows activation, after which isDone becomes true and the new scene
        // replaces this one.
        async.allowSceneActivation = false;

        while (!async.isDone)
        {
            slider.fillAmount = async.progress;
            if (async.progress == 0.9f)
            {
                slider.fillAmount = 1;
                async.allowSceneActivation = true;
            }
            yield return null;
        }
    }
}
