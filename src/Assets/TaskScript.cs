/*
 * Moves a task along a list of waypoints. SendTo appends a point, and each frame the task steps
 * toward the first point at speed. A reached point is dropped only if more remain, so the last
 * point is held. SetTask must run before Update, which reads Points. The torso shows red when
 * defective and green otherwise.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class TaskScript : MonoBehaviour
{
    public float speed = 10f;
    public int id;
    private GameObject torso;

    private List<Vector3> Points;
    public bool defectedTask;
    public int spawnerID;

    public void SetTask(int id, float speed, int spawnerID)
    {
        this.id = id;
        this.speed = speed;
        this.spawnerID = spawnerID;
        gameObject.tag = "task";
        gameObject.name = "Task" + id;
        Points = new List<Vector3>();
        // Relies on the prefab's child order: child 1 is recoloured and child 6 shows the id.
        torso = transform.GetChild(1).gameObject;
        transform.GetChild(6).GetComponent<TextMeshPro>().text = id+"";
    }

    public void SendTo(Vector3 position)
    {
        Points.Add(position);
    }
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        // Exact equality works because MoveTowards lands exactly on the target once within reach.
        if (transform.position == Points[0] && Points.Count > 1)
        {
            Points.RemoveAt(0);
        }
        transform.position = Vector3.MoveTowards(transform.position, Points[0], speed * Time.deltaTime);
        if (defectedTask)
        {
            torso.GetComponent<Renderer>().material.color = Color.red;
        }
        else
        {
            torso.GetComponent<Renderer>().material.color = Color.green;
        }
    }

    public bool atLastPos() {
        // True only when standing on the most recently sent waypoint; callers use this to wait for
        // arrival.
        return transform.position == Points[Points.Count - 1];
    }
}
