; l1-selftest: the payload's own checks in this client (Sessions > Self test runs it by name).
yshealth
/ys control
