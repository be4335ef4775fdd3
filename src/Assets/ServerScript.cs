/*
 * Simulates one server. The level calls process_task to send it a task and mark it Serving. When a
 * task enters the trigger, ServePerson holds it for a random exponential time and may flip its
 * defect flag. It then sends the task either to the reject highway or to the level's waiting room.
 * Red and green materials and the on_Serving animator flag show busy and idle.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;

public enum Status
{
    Off,
    Serving,
    Ready
}

public class ServerScript : MonoBehaviour
{
    [SerializeField]
    private Status status = Status.Ready;
    /// <summary>
    /// Set when service ends so that Update restores Ready on the following frame.
    /// </summary>
    private bool localStatus = false;
    /// <summary>
    /// Service rate per minute, as the service-time formula shows.
    /// </summary>
    public int nu;
    private Vector3 serverPos;
    public GameObject currentWaitingRoom;
    public string serverName;
    public bool on_Serving;

    public GameObject highway;

    // Env variables
    private Animator animator;
    public Material redMaterial;
    public Material greenMaterial;
    public Material blueMaterial;

    public void SetServer(GameObject parentLevel, int serviceRate, string name, GameObject highwayObject, int levelID, int serverID) {
        GetComponent<Transform>().parent = parentLevel.transform;
        nu = serviceRate;
        highway = highwayObject;
        if (name != "")
        {
            serverName = name;
        }
        else
        {
            serverName = "Server_" + levelID + "." + serverID;
        }
        gameObject.name = serverName;
    }

    public void SetWR(GameObject WR) {
        currentWaitingRoom = WR;
    }
    // Start is called before the first frame update
    private void Start()
    {
        serverPos = transform.position;
        animator = GetComponent<Animator>();
        status = Status.Ready;
        GetComponent<Renderer>().material = greenMaterial;
        animator.SetBool("on_Serving", false);
    }

    public Status Status
    {
        get
        {
            return status;
        }
        set
        {
            status = value;
        }

    }

    // Update is called once per frame
    private void Update()
    {
        if (localStatus == true)
        {
            status = Status.Ready;
            localStatus = false;
        }
    }

    /// <summary>
    /// Service starts only for task-tagged objects entering while the status is Serving; passing
    /// tasks are ignored while Ready.
    /// </summary>
    private void OnTriggerEnter(Collider target) {
        if (target.tag == "task") {
            if (status == Status.Serving) {
                Debug.Log("enter");
                StartCoroutine(ServePerson(target.gameObject));
            }
        }
    }

    public void process_task(GameObject taskReference)
    {
        status = Status.Serving;
        // The waiting spot is 1.125 below and 1.25 in front, along -z, of the position captured in
        // Start.
        taskReference.GetComponent<TaskScript>().SendTo(serverPos + new Vector3(0, -1.125f, -1.25f));
    }

    public void qualityUpdate(GameObject taskReference)
    {
        // Half of defective tasks are repaired during service.
        if (Random.Range(0f, 1f) <= 0.5f) {
            taskReference.GetComponent<TaskScript>().defectedTask = false;
        }
    }

    public void qualityCheck(GameObject taskReference) {
        // A sound task becomes defective with probability 0.2.
        if (Random.Range(0f, 1f) <= 0.2f) {
            taskReference.GetComponent<TaskScript>().defectedTask = true;
        }
    }

    private IEnumerator ServePerson(GameObject taskReference)
    {
        Debug.Log("reached");
        GetComponent<Renderer>().material = redMaterial;
        animator.SetBool("on_Serving", true);
        status = Status.Serving;
        float u = Random.Range(0.01f, 1.0f);
        // Inverse-transform sample of an exponential time with rate nu per minute, converted to
        // seconds, for a mean of 60/nu. For example, nu 6 and u 0.5 give ln(0.5)/-6*60, about 6.93
        // s. The 0.01 lower bound on u keeps t above zero.
        float t = (Mathf.Log(1 - u) / (-nu)) * 60;
        Debug.Log(t);
        yield return new WaitForSeconds(t);
        // Only one of the two checks runs per service, so a task repaired here cannot be broken
        // again in the same pass.
        if (taskReference.GetComponent<TaskScript>().defectedTask) qualityUpdate(taskReference);
        else qualityCheck(taskReference);
        localStatus = true;
        GetComponent<Renderer>().material = greenMaterial;
        animator.SetBool("on_Serving", false);
        if (taskReference.GetComponent<TaskScript>().defectedTask) {
            highway.GetComponent<RejectTaskScript>().Reject(taskReference, gameObject);
            // The new tag lets waiting-room triggers recognise the task as a returning reject and
            // tag it task again.
            taskReference.tag = "rejectedTask";
        }
        else {
            currentWaitingRoom.GetComponent<WaitingRoomScript>().AddToWR(taskReference);
        }
    }
}
