/* A Task is a complete operation with slow steps.
   If it ever blocks on something, it needs to note that on itself or elsewhere
   and arrange that its Go method is called later.
   */

abstract class Task
    {
    public readonly QT T;                              // question is QT/Name/DC
    public Domain Name;
    public DCAT Mask;

    /// <summary>
    /// Called again with the status of the step it was waiting on.
    /// </summary>
    public abstract void Go(RC Status);
    public abstract bool OkToContinue();
    public abstract bool Contains(QT T,Domain Question,DCAT Mask);      // looks for similar questions
    public abstract void Log(string s);

    /// <summary>
    /// Mask is not set here and keeps its default until a subclass assigns it.
    /// </summary>
    public Task(QT _T,Domain _Name)
        {
        T = _T;
        Name = _Name;
        }
    }
