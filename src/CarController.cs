/*
 * Tracks the player car: it counts coins and, while airborne, adds up the signed turn between
 * frames so that each full 360 degrees becomes a flip. Ground contacts switch the airborne state.
 * Leaving the ground resets the jump's count and shows the airtime indicator. Landing hides that
 * indicator, then either crashes the car when its z angle lies strictly between 90 and 270 degrees
 * or reports the jump's flips. Level start, fail and completion run as coroutines on
 * GameController.instance.
 */
using UnityEngine;

public class CarController : MonoBehaviour
{
    public static CarController instance;

    private bool playerDead;
    private bool isAirborne;
    private bool wasAirborne;

    private int totalCoins;
    private int totalFlips;
    private int jumpFlips;

    private float lastAngle;
    private float turnedAngle;

    private GameObject engineSound;

    void Awake()
    {
        // The most recently awakened car replaces any earlier one, so the instance tracks the
        // latest spawned clone.
        instance = this;
    }

    void Start()
    {
        // Find cannot see the engine sound once OnPause has hidden it, so it is kept from here.
        engineSound = GameObject.Find("EngineSound");
        GameController.instance.StartCoroutine(GameController.instance.OnLevelStart());
    }

    void Update()
    {
        if (isAirborne && !playerDead)
        {
            // DeltaAngle keeps each step within -180 to 180, so crossing 0/360 is not a jump:
            // going from 350 to 10 adds +20, not -340.
            turnedAngle += Mathf.DeltaAngle(lastAngle, transform.eulerAngles.z);
            lastAngle = transform.eulerAngles.z;

            // Each full turn, either way, is one flip.
            if (turnedAngle >= 360 || turnedAngle <= -360)
            {
                // The remainder keeps its sign, so -370 becomes -10. One flip is counted and the
                // extra turn carries into the next.
                turnedAngle %= 360;
                jumpFlips++;
                totalFlips++;
            }
        }
    }

    void OnCollisionExit(Collision collision)
    {
        if (collision.gameObject.tag == "Ground")
        {
            isAirborne = true;
            // wasAirborne stays false in flight and becomes true only on landing.
            wasAirborne = false;
            jumpFlips = 0;
            turnedAngle = 0;
            lastAngle = transform.eulerAngles.z;
            GameController.instance.ActivateAirtime();
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.tag == "Ground")
        {
            isAirborne = false;
            wasAirborne = true;
            GameController.instance.DeactivateAirtime();

            float angle = transform.eulerAngles.z;
            // For example, a landing at 190 degrees crashes the car, while landings at 35 or 300
            // do not.
            if (angle > 90 && angle < 270)
            {
                // Landing upside down.
                playerDead = true;
                GameController.instance.PlaySoundEffect("Crash");
                GameController.instance.SetExplosion(transform.position);
                GameController.instance.StartCoroutine(GameController.instance.OnLevelFail());
            }
            else if (jumpFlips > 0)
            {
                GameController.instance.ActivateFlip();
                // Only this jump's flips are reported; totalFlips keeps the running sum for the
                // level.
                GameController.instance.FlipValue(jumpFlips);
                GameController.instance.StartCoroutine(GameController.instance.DeactivateFlip());
            }
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (other.tag == "Coin")
        {
            totalCoins++;
            GameController.instance.PlaySoundEffect("Coin");
            Destroy(other.gameObject);
        }
        else if (other.tag == "Finish")
        {
            GameController.instance.StartCoroutine(GameController.instance.OnLevelComplete());
        }
    }

    public bool IsPlayerDead()
    {
        return playerDead;
    }

    public bool GetIsAirborne()
    {
        return isAirborne;
    }

    public bool GetWasAirborne()
    {
        return wasAirborne;
    }

    public int GetTotalCoins()
    {
        return totalCoins;
    }

    public int GetTotalFlips()
    {
        return totalFlips;
    }

    public void TurnOnEngineSound()
    {
        engineSound.SetActive(true);
    }
}
