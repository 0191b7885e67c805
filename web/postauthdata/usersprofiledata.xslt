<?xml version="1.0" encoding="utf-8"?>
<!-- Post-authentication transformation of the signed-in user (setting UseTransformationEngine).
     The input is <user> with one element per text property of the user and a <GroupList> with
     one element of <Value>s per list property; each element of the output sets the property of
     its name. This one fills AuxID2 with the user's full name. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/user">
    <user>
      <AuxID2><xsl:value-of select="concat(FirstName, ' ', LastName)" /></AuxID2>
    </user>
  </xsl:template>
</xsl:stylesheet>
