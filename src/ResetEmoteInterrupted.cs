/*
 * Clears the animator's EmoteInterrupted flag each time the attached state is entered.
 */
using UnityEngine;

public class ResetEmoteInterrupted : StateMachineBehaviour
{
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.SetBool("EmoteInterrupted", false);
    }
}
