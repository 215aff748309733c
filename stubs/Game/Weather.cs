// Stand-in for the game's weather and hazards: wind zones, tornados, day and night, fog, rising lava, ambience, voice muffling.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>Blows cold wind on and off: each phase lasts a random time from its range.</summary>
public partial class WindChillZone : MonoBehaviourPun
{
    public Vector2 windTimeRangeOn = new Vector2(10f, 30f), windTimeRangeOff = new Vector2(20f, 60f);
    public float untilSwitch, timeUntilNextWind;
    public bool windActive;
    public Vector3 currentWindDirection;
    public PhotonView view;

    private void Awake() => view = GetComponent<PhotonView>();

    private void Start()
    {
        untilSwitch = timeUntilNextWind = Random.Range(windTimeRangeOff.x, windTimeRangeOff.y);
    }

    private void Update()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        untilSwitch -= Time.deltaTime;
        if (untilSwitch > 0f) return;
        Vector2 range = windActive ? windTimeRangeOff : windTimeRangeOn;
        float next = Random.Range(range.x, range.y);
        view.RPC("RPCA_ToggleWind", RpcTarget.All, !windActive, Random.onUnitSphere, next);
        timeUntilNextWind = next;
    }

    [PunRPC]
    public void RPCA_ToggleWind(bool set, Vector3 windDir, float untilSwitch)
    {
        windActive = set;
        currentWindDirection = windDir;
        this.untilSwitch = untilSwitch;
    }
}

/// <summary>Sends tornados out from its points, the first after a wait, then again and again.</summary>
public partial class TornadoSpawner : MonoBehaviourPun
{
    public float minSpawnTimeFirst = 60f, maxSpawnTimeFirst = 120f, minSpawnTime = 90f, maxSpawnTime = 180f;
    public PhotonView view;
    private float nextSpawn = -1f;

    private void Awake() => view = GetComponent<PhotonView>();

    private void Update()
    {
        if (PhotonNetwork.IsMasterClient) SpawnTornados();
    }

    private void SpawnTornados()
    {
        if (nextSpawn < 0f) nextSpawn = Time.time + Random.Range(minSpawnTimeFirst, maxSpawnTimeFirst);
        if (Time.time < nextSpawn) return;
        nextSpawn = Time.time + Random.Range(minSpawnTime, maxSpawnTime);
        Transform points = transform.Find("TornadoPoints");
        if (points == null || points.childCount == 0) return;
        var go = PhotonNetwork.Instantiate("Tornado", points.GetChild(Random.Range(0, points.childCount)).position, Quaternion.identity);
        if (go != null) go.GetComponent<PhotonView>().RPC("RPCA_InitTornado", RpcTarget.All, view.ViewID);
    }
}

/// <summary>Wanders between the target points of its spawner until its lifetime is over.</summary>
public partial class Tornado : MonoBehaviourPun
{
    public float tornadoLifetimeMin = 30f, tornadoLifetimeMax = 90f, lifeTime, selectNewTargetInSeconds;
    public Transform target, targetParent;
    public PhotonView view;

    private void Awake() => view = GetComponent<PhotonView>();

    private void Start() => lifeTime = Random.Range(tornadoLifetimeMin, tornadoLifetimeMax);

    [PunRPC]
    public void RPCA_InitTornado(int spawnerViewID)
    {
        var spawner = PhotonView.Find(spawnerViewID);
        targetParent = spawner != null ? spawner.transform.Find("TornadoPoints") : null;
    }

    [PunRPC]
    public void RPCA_SelectTargetPos(int index)
    {
        if (targetParent != null && index < targetParent.childCount) target = targetParent.GetChild(index);
    }

    private void Update()
    {
        lifeTime -= Time.deltaTime;
        if (lifeTime <= 0f && PhotonNetwork.IsMasterClient) { PhotonNetwork.Destroy(gameObject); return; }
        if (PhotonNetwork.IsMasterClient) UpdateTarget();
        if (target != null) transform.position = Vector3.MoveTowards(transform.position, target.position, 5f * Time.deltaTime);
    }

    private void UpdateTarget()
    {
        selectNewTargetInSeconds -= Time.deltaTime;
        if (target != null && selectNewTargetInSeconds >= 0f && HelperFunctions.FlatDistance(transform.position, target.position) >= 10f) return;
        if (targetParent == null || targetParent.childCount == 0) return;
        selectNewTargetInSeconds = Random.Range(5f, 30f);
        view.RPC("RPCA_SelectTargetPos", RpcTarget.All, Random.Range(0, targetParent.childCount));
    }
}

/// <summary>Runs the clock of the day: 24 hours in dayLengthInMinutes.</summary>
public partial class DayNightManager : MonoBehaviourPun
{
    public float dayLengthInMinutes = 20f, startingTimeOfDay = 9f, timeOfDay = 9f;

    private void Start() => timeOfDay = startingTimeOfDay;

    private void Update()
    {
        if (dayLengthInMinutes > 0f) timeOfDay = Mathf.Repeat(timeOfDay + 24f / (dayLengthInMinutes * 60f) * Time.deltaTime, 24f);
    }
}

public partial class Fog : MonoBehaviour { }

public partial class FogSphere : MonoBehaviour
{
    public float currentSize = 2000f, ENABLE = 1f;
    public Vector3 fogPoint;
}

public partial class OrbFogHandler : Singleton<OrbFogHandler>
{
    public FogSphere sphere;
}

public partial class LavaRising : MonoBehaviour
{
    public static readonly List<LavaRising> ALL_LAVA = new List<LavaRising>();
    public float speed = 0.1f;
    private void OnEnable() => ALL_LAVA.Add(this);
    private void OnDisable() => ALL_LAVA.Remove(this);
    private void Update() => transform.position += Vector3.up * speed * Time.deltaTime;
}

public partial class AmbienceManager : MonoBehaviour { public float maxFog = 1000f; }

namespace Peak
{
    public partial class ForceFogShaderHeight : MonoBehaviour { public float height; }
}

public partial class VoiceObscuranceFilter : MonoBehaviour
{
    public float muffleCutoff = 800f, muffleResonance = 1f, stolenVoiceCutoff = 400f, maxReverb = 1f;
    public LayerMask layer;
    public AudioLowPassFilter lowPass;
    public AudioHighPassFilter highPass;
    public AudioReverbFilter reverb;
    public AudioEchoFilter echo;
}
